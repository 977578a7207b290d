/*
 * Flips a layer side between front and reverse.
 */
using Zennenex.Entities.ZennenexJob;

namespace Zennenex.CommonUI.Winform.Commons
{
    public static class LayerSideExtensions
    {
        /// <summary>The other side of the board.</summary>
        public static LayerSide Reversal(this LayerSide side)
        {
            // Any value other than Front maps to Front, not only Reverse.
            return side == LayerSide.Front ? LayerSide.Reverse : LayerSide.Front;
        }
    }
}
