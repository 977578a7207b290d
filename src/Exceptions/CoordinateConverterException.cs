using System;

namespace Zennenex.Services.Exceptions
{
    /// <summary>
    /// A position could not be converted between coordinates (calibration result missing).
    /// </summary>
    public class CoordinateConverterException : Exception
    {
        public CoordinateConverterException(uint code, string message)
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
