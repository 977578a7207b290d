namespace Zennenex.ProduceInfo.Info.HardwareInfo
{
    /// <summary>The resist (dry film) of a production record.</summary>
    public class DryFilmInfo
    {
        public double Dosage { get; set; }
        public string Polarity { get; set; }
        public double BledSpanTime { get; set; }
    }
}
