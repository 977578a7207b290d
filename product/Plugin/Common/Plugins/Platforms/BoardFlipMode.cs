namespace Zennenex.Plugin.Common.Plugins.Platforms
{
    /// <summary>About what the back side of a multi-board layout is flipped.</summary>
    public enum BoardFlipMode
    {
        /// <summary>Each board about its own centre.</summary>
        板中心 = 0,
        /// <summary>The whole layout about the centre of the valid area (alignment port).</summary>
        对位口 = 1
    }
}
