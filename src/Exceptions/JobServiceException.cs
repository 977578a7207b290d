using System;

namespace Zennenex.Services.Exceptions
{
    /// <summary>
    /// Loading or checking the current job failed.
    /// </summary>
    public class JobServiceException : Exception
    {
        public JobServiceException(uint code, string message)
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
