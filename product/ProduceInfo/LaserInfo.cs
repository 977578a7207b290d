namespace Zennenex.ProduceInfo
{
    /// <summary>A laser's state at the end of a board's exposure, for the production record.</summary>
    public class LaserInfo
    {
        public string LaserName { get; set; }

        /// <summary>Power (W) or current it ran at.</summary>
        public double power { get; set; }

        /// <summary>Its first sensor's temperature, °C; -1 when it has none.</summary>
        public double Tem { get; set; }
    }
}
