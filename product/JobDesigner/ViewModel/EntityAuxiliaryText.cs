using Zennenex.Database;
using Zennenex.Entities.ZennenexJob;

namespace Zennenex.JobDesigner.ViewModel
{
    /// <summary>
    /// Auxiliary text (serial number, date ...) printed beside a layer's graphics; Content may hold
    /// macros that are filled at print time.
    /// </summary>
    public class EntityAuxiliaryText : IDbEntity
    {
        public int ID { get; set; }
        public int LayerId { get; set; }
        public string Content { get; set; }
        public string FontName { get; set; }
        public int FontSize { get; set; }

        /// <summary>
        /// Kind of text the CAM renders (0 text, 1 barcode, 2 QR code).
        /// </summary>
        public int AuxiliaryType { get; set; }
        public GraphPolarity Polarity { get; set; }
    }
}
