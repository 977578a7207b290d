/*
 * Holds, per DLP and exposure coordinate system, the DMD centre's offset from DMD 0, kept in JSON
 * as an [x, y] array behind a VectorD property.
 */
using Newtonsoft.Json;
using Zennenex.Kernal._2D;

namespace Zennenex.CalibrationLib.DMDCenterOffsetToDMD0CenterCalibration
{
    /// <summary>Offset of a DMD's centre from the centre of DMD 0 on an exposure coordinate system.</summary>
    public class DMDCenterOffsetToDMD0CenterCalibrationResult : CalibrationResultBase
    {
        [JsonProperty]
        public string CoordName { get; private set; }

        [JsonProperty]
        public int DlpId { get; private set; }

        [JsonProperty("OffsetsToDmd0")]
        private double[] _offsetsToDmd0 = new double[2];

        public VectorD OffsetsToDmd0
        {
            get => ToVector(_offsetsToDmd0);
            // Stores a fresh two-element array built from the vector's X and Y.
            set => _offsetsToDmd0 = new[] { value.X, value.Y };
        }

        public override string ToString()
        {
            // Prints the raw stored numbers, e.g. DlpId 2 with offset (0.5, -1.2) gives
            // "DLP2:(0.5,-1.2)".
            return string.Format("DLP{0}:({1},{2})", DlpId, _offsetsToDmd0[0], _offsetsToDmd0[1]);
        }
    }
}
