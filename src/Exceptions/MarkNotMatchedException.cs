using System;

namespace Zennenex.Services.Exceptions
{
    /// <summary>
    /// One or more marks were not found in the camera images.
    /// </summary>
    public class MarkNotMatchedException : Exception
    {
        public MarkNotMatchedException(uint code, string message)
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
