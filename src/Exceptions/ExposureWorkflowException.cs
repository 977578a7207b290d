using System;

namespace Zennenex.Services.Exceptions
{
    /// <summary>
    /// A step of the print workflow failed.
    /// </summary>
    public class ExposureWorkflowException : Exception
    {
        public ExposureWorkflowException(uint code, string message)
            : base(message)
        {
            Code = code;
        }

        public ExposureWorkflowException(uint code, string message, Exception innerException)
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
