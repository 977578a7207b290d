/*
 * Carries one light engine's calibration into a production record as plain data. Angle, Pos, Radio
 * and the facula width are kept as text, while the manual compensation and DistanceToDMD0 are
 * points.
 */
using Zennenex.Kernal._2D;

namespace Zennenex.ProduceInfo.Info.HardwareInfo
{
    /// <summary>A light engine's calibration and settings in a production record.</summary>
    public class DlpInfo
    {
        public int DlpID { get; set; }
        public string Angle { get; set; }
        public string Pos { get; set; }
        public string Radio { get; set; }
        public string FaculaBoundingBoxWidth { get; set; }
        public double TriangleFaculaBoundingBoxWidth { get; set; }
        public string EnableTriangle { get; set; }
        public PointD ManualCompensate { get; set; }
        public PointD DistanceToDMD0 { get; set; }
    }
}
