using System.Collections.Generic;
using Zennenex.CalibrationLib.DMDCenterLocationCalibration;

namespace Zennenex.ProduceInfo.Info.HardwareInfo
{
    /// <summary>One exposed layer side of a production record: times, who and where, and the details of each part of the machine.</summary>
    public class LayerInfo
    {
        public string TableName { get; set; }
        public int LayerNum { get; set; }
        /// <summary>Seconds.</summary>
        public string ExposureTotalTime { get; set; }
        public string AlignmentTime { get; set; }
        public string RealExposureTime { get; set; }
        public string Duty { get; set; }
        public string Worker { get; set; }
        /// <summary>Layer name.</summary>
        public string Name { get; set; }
        public string EndTime { get; set; }
        public string StartTime { get; set; }
        public string LayerSide { get; set; }
        /// <summary>Boards of the layer printed with this one.</summary>
        public double ExposureSum { get; set; }
        public string LocatorLocation { get; set; }
        /// <summary>Job ID.</summary>
        public int LayId { get; set; }
        public string JobType { get; set; }
        public EnviromentInfo EnviromentInfo { get; set; }
        public DryFilmInfo DryFilmInfo { get; set; }
        public AlignmentInfo AlignmentInfo { get; set; }
        public GemoInfo GemoInfo { get; set; }
        public List<MarkInfo> MarkInfos { get; set; }
        public List<DlpInfo> DlpInfos { get; set; }
        public List<LaserInfo> LaserInfos { get; set; }
        public List<ExposureFlow.StripInfo> stripInfos { get; set; }
    }
}
