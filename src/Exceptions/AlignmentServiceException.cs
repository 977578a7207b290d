using System;

namespace Zennenex.Services.Exceptions
{
    /// <summary>
    /// Alignment (mark grabbing or result calculation) failed.
    /// </summary>
    public class AlignmentServiceException : Exception
    {
        public AlignmentServiceException(uint code, string message)
            : base(message)
        {
            Code = code;
        }

        public AlignmentServiceException(uint code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        /// <summary>
        /// Error code given by the thrower (often the alarm id).
        /// </summary>
        public uint Code { get; }
    }
}
