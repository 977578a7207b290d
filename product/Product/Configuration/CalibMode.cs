namespace Zennenex.Product.Configuration
{
    /// <summary>
    /// How the machine is calibrated: Normal uses the regional alignment-to-exposure matrices, VI
    /// the single global matrix plus the VIcalib stage compensation (.data files).
    /// </summary>
    public enum CalibMode
    {
        Normal = 0,
        VI = 1,
        模拟 = 2,
        曝光对位 = 3,
        直接以外观的最大值来划分 = 4,
        Machine = 5,
        OneStep = 6,
        TwoStep = 7
    }
}
