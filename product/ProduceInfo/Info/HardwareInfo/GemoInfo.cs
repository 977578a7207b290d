namespace Zennenex.ProduceInfo.Info.HardwareInfo
{
    /// <summary>The graphics file and region of a production record.</summary>
    public class GemoInfo
    {
        public string GemberFilePath { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public string GemosRec { get; set; }
    }
}
