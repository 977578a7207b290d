using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Entities.Alarm;

namespace Zennenex.Product.Alarm
{
    /// <summary>
    /// Keeps the alarms currently active on the machine and tells listeners when one is added or
    /// removed. An alarm raised again with an id that is already active replaces the old entry.
    /// </summary>
    public class AlarmHelper
    {
        private readonly List<AlarmInfo> _alarms = new List<AlarmInfo>();

        private AlarmHelper()
        {
        }

        public static AlarmHelper Instance { get; } = new AlarmHelper();

        public event EventHandler<AlarmAddOrRemovedEventArgs> AlarmAdded;

        public event EventHandler<AlarmAddOrRemovedEventArgs> AlarmRemoved;

        /// <summary>
        /// Snapshot of the active alarms, oldest first.
        /// </summary>
        public List<AlarmInfo> CurrentAlarms
        {
            get
            {
                lock (_alarms)
                {
                    return _alarms.ToList();
                }
            }
        }

        public void Add(object sender, AlarmInfo alarm)
        {
            lock (_alarms)
            {
                _alarms.RemoveAll(a => a.ID == alarm.ID);
                _alarms.Add(alarm);
            }
            AlarmAdded?.Invoke(sender, new AlarmAddOrRemovedEventArgs(alarm, true));
        }

        public void Remove(object sender, params int[] ids)
        {
            List<AlarmInfo> removed;
            lock (_alarms)
            {
                removed = _alarms.Where(a => ids.Contains(a.ID)).ToList();
                _alarms.RemoveAll(a => ids.Contains(a.ID));
            }
            foreach (var alarm in removed)
            {
                AlarmRemoved?.Invoke(sender, new AlarmAddOrRemovedEventArgs(alarm, false));
            }
        }
    }
}
