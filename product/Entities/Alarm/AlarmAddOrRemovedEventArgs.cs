using System;
using Zennenex.Product.Alarm;
using Zennenex.Product;

namespace Zennenex.Entities.Alarm
{
    /// <summary>
    /// Raised by AlarmHelper when an alarm becomes active (Added) or is released.
    /// </summary>
    public class AlarmAddOrRemovedEventArgs : EventArgs
    {
        public AlarmAddOrRemovedEventArgs(AlarmInfo alarm, bool added)
        {
            Alarm = alarm;
            Added = added;
        }

        public AlarmInfo Alarm { get; }
        public bool Added { get; }
        public int ID => Alarm.ID;
        public string Message => Alarm.Message;
        public AlarmLevel AlarmLevel => Alarm.Level;
        public AlarmRelease AlarmRelease => Alarm.Release;
        public ITableConfiguration table => Alarm.Table;
    }
}
