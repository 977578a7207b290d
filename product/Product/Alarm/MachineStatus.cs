namespace Zennenex.Product.Alarm
{
    /// <summary>
    /// State of a table (machine side) as shown by the tower light and checked before a start.
    /// </summary>
    public enum MachineStatus
    {
        Normal,
        Printing,
        Completion,
        Stopped,
        Checking,
        Focus,
        Configure,
        Alarming,
        Disable,
        ForceStop,
        WarningRelease,
        ErrorRelease,
        EMO,
        EMG
    }

    /// <summary>
    /// State of the downstream machine (transfer robot) reported through the PLC.
    /// </summary>
    public enum DownMachineStatus
    {
        Normal,
        Mobile_alarm
    }
}
