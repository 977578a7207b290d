/*
 * Lists the machine's run modes; values count up from Manual = 0, so stored numbers depend on
 * member order.
 */
namespace Zennenex.Entities.ZennenexExposure
{
    /// <summary>How the machine runs boards.</summary>
    public enum RunMode
    {
        Manual = 0,
        Produce,
        Full,
        Normal,
        Regular,
        Once,
        RunMultipleCardAndStop,
        RunMultipleCardAndStop_And_ClearPlat,
        LoopContinuisly,
        虚拟软件,
        测量涨缩,
        曝光
    }
}
