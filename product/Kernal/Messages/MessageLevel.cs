namespace Zennenex.Kernal.Messages
{
    /// <summary>Kind of a message shown to the operator.</summary>
    public enum MessageLevel
    {
        Normal = 0,
        Info = 1,
        Trace = 2,
        TraceEnd = 3,
        Caution = 4,
        Warning = 5,
        Error = 6,
        Exception = 7
    }
}
