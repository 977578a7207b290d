namespace Zennenex.ProduceInfo.Info.HardwareInfo
{
    /// <summary>Room temperature, humidity and table vacuum at exposure; "-1" where no sensor reads them.</summary>
    public class EnviromentInfo
    {
        public string EnviromentTem { get; set; }
        public string EnviromentHum { get; set; }
        public string Vacuum { get; set; }
    }
}
