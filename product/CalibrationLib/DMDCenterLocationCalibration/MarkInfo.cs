namespace Zennenex.CalibrationLib.DMDCenterLocationCalibration
{
    /// <summary>One mark of a board in a production record, all values as text.</summary>
    public class MarkInfo
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public string CamPos { get; set; }

        public string Width { get; set; }

        public string Height { get; set; }

        public string AlignmentPos { get; set; }

        public string IdeaExposurePos { get; set; }

        public string RealExposurePos { get; set; }

        public string JE { get; set; }

        public string PE { get; set; }
    }
}
