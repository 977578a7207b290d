using System;

namespace Zennenex.Services.Exceptions
{
    /// <summary>
    /// The automatic calibration of the online flow failed.
    /// </summary>
    public class OnlineCalibException : Exception
    {
        public OnlineCalibException(uint code, string message)
            : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Error code given by the thrower (often the alarm id).
        /// </summary>
        public uint Code { get; }
    }
}
