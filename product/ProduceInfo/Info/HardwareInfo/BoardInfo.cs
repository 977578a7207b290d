namespace Zennenex.ProduceInfo.Info.HardwareInfo
{
    /// <summary>The board format of a production record.</summary>
    public class BoardInfo
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public int Rows { get; set; }
        public int Cols { get; set; }
        public string HorizontalMode { get; set; }
        public string VerticalMode { get; set; }
        public double MarginLeft { get; set; }
        public double MargionBottom { get; set; }
        public double Tickness { get; set; }
        public string FipMode { get; set; }
        /// <summary>Mark IDs of the online job, comma-terminated.</summary>
        public string JobMarkIDs { get; set; }
    }
}
