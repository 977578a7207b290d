/*
 * Declares the trace one table writes during an exposure run: error, warning and info entries
 * tagged with a sender, timer-named begin and end entries, and Close to finish it.
 */
using System;

namespace Zennenex.Product
{
    /// <summary>Per-table trace of one exposure run.</summary>
    public interface IExposureTrace
    {
        void Error(string sender, string format, params object[] args);

        void Error(string sender, string msg, Exception ex);

        void Warn(string sender, string format, params object[] args);

        void Info(string sender, string format, params object[] args);

        void TraceBegin(string timer, string sender, string format, params object[] args);

        void TraceEnd(string timer, string sender, string format, params object[] args);

        void Close();
    }
}
