using System;

namespace Zennenex.Services.MsgQueue.ExposureStatusMsg
{
    /// <summary>
    /// The exposure service could not run an exposure step.
    /// </summary>
    public class ExposureServiceException : Exception
    {
        public ExposureServiceException(uint code, string message)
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
