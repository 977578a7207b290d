using System;

namespace Zennenex.Product.Alarm
{
    /// <summary>
    /// One active alarm as kept by <see cref="AlarmHelper"/>.
    /// </summary>
    public class AlarmInfo
    {
        public AlarmInfo(int id, string message, AlarmLevel level, AlarmRelease release, ITableConfiguration table, string source)
        {
            ID = id;
            Message = message;
            Level = level;
            Release = release;
            Table = table;
            Source = source;
            Time = DateTime.Now;
        }

        public int ID { get; }
        public string Message { get; }
        public AlarmLevel Level { get; }
        public AlarmRelease Release { get; }

        /// <summary>
        /// Table the alarm concerns; null for a machine-wide alarm.
        /// </summary>
        public ITableConfiguration Table { get; }

        /// <summary>
        /// Type name of the raiser.
        /// </summary>
        public string Source { get; }
        public DateTime Time { get; }

        public override string ToString()
        {
            return $"{Time:HH:mm:ss} [{ID}] {Level}/{Release} {(Table == null ? "" : Table.Name + " ")}{Message}";
        }
    }
}
