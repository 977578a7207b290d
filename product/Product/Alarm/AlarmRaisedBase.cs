using Zennenex.Kernal.Logs;

namespace Zennenex.Product.Alarm
{
    /// <summary>
    /// Base of everything that raises machine alarms: records them in <see cref="AlarmHelper"/>
    /// and writes them to the log.
    /// </summary>
    public class AlarmRaisedBase
    {
        protected void RaiseAlarm(int alarmId, string message, AlarmLevel alarmLevel = AlarmLevel.Error, AlarmRelease releaseType = AlarmRelease.Manual, ITableConfiguration table = null)
        {
            Log.Warn(this, $"Alarm [{alarmId}] {alarmLevel}/{releaseType}: {message}");
            AlarmHelper.Instance.Add(this, new AlarmInfo(alarmId, message, alarmLevel, releaseType, table, GetType().Name));
        }

        protected void RaiseAlarm(uint alarmId, string message, AlarmLevel alarmLevel = AlarmLevel.Error, AlarmRelease releaseType = AlarmRelease.Manual, ITableConfiguration table = null)
        {
            RaiseAlarm((int)alarmId, message, alarmLevel, releaseType, table);
        }

        /// <summary>
        /// Releases the given alarms when their cause has gone.
        /// </summary>
        protected void Remove(int[] alarmIds)
        {
            AlarmHelper.Instance.Remove(this, alarmIds);
        }
    }
}
