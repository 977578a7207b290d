namespace Zennenex.ProduceInfo.Info.HardwareInfo
{
    /// <summary>The alignment of a production record: settings of the job and the scales applied.</summary>
    public class AlignmentInfo
    {
        public string NeedAlignment { get; set; }
        public string ScaleMode { get; set; }
        public double JE { get; set; }
        public double PE { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        /// <summary>The matrices applied, one a line.</summary>
        public string DefaultMatrix { get; set; }
        public string IdealScaleValue { get; set; }
        public string ScaleValue { get; set; }
        public string ScaleOffset { get; set; }
    }
}
