namespace Zennenex.Product.Alarm
{
    /// <summary>
    /// Severity of an alarm, ordered from mild to severe (PrintWorkflow drops alarms milder than the
    /// current one). A..E are the machine reaction classes: A notice, B disable, C force stop,
    /// D emergency stop, E the highest class.
    /// </summary>
    public enum AlarmLevel
    {
        Default = 0,
        Info = 10,
        Output = 11,
        Trivial = 12,
        Low = 13,
        A = 20,
        Warn = 30,
        Warning = 30,
        Medium = 35,
        B = 40,
        Alarm = 45,
        Error = 50,
        ErrorLevel2 = 55,
        High = 60,
        Machine = 65,
        C = 70,
        Stop = 70,
        D = 80,
        Emergency = 85,
        EmergencyStop = 85,
        E = 90
    }

    /// <summary>
    /// How an alarm is released, ordered by effort; up to Level2 software can clear it,
    /// ReLight and ReStart need a power cycle.
    /// </summary>
    public enum AlarmRelease
    {
        Default = 0,
        Ok = 1,
        Clear = 2,
        UserClose = 3,
        Manual = 4,
        Manually = 4,
        AutomatismOrManual = 5,
        WhenResolved = 6,
        WhenStopped = 7,
        Alarm = 8,
        C = 9,
        Reset = 10,
        SoftReboot = 11,
        Level2 = 12,
        ReLight = 20,
        ReStart = 21,
        CannotRelease = 30
    }
}
