using Zennenex.Kernal._2D;

namespace Zennenex.ProduceInfo.Info.ExposureFlow
{
    /// <summary>One strip's scan in a production record (mm, mm/s).</summary>
    public class StripInfo
    {
        public string scanDir { get; set; }
        public PointD DataStart { get; set; }
        public PointD DataEnd { get; set; }
        public PointD ScanStart { get; set; }
        public PointD ScanEnd { get; set; }
        public double ScanSpeed { get; set; }
        /// <summary>Reverse compensation at this speed, µm.</summary>
        public double DifferentVelOffset { get; set; }
        public PointD ManualOffset { get; set; }
        public double StripWidth { get; set; }
    }
}
