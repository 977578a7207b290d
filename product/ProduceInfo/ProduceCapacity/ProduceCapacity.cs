using System;
using Newtonsoft.Json;

namespace Zennenex.ProduceInfo.ProduceCapacity
{
    /// <summary>
    /// Boards produced in one shift of one production day for one job.
    /// </summary>
    public class ProduceCapacity
    {
        public ProduceCapacity()
        {
        }

        public ProduceCapacity(DateTime shiftTime, DateTime dateStart, Duty duty, string jobName)
        {
            ShiftTime = shiftTime;
            DateStart = dateStart;
            Duty = duty;
            JobName = jobName;
        }

        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Time of day the day shift starts (only the time part counts).
        /// </summary>
        public DateTime ShiftTime { get; set; }
        public DateTime DateStart { get; set; }
        public DateTime DateEnd { get; set; }
        public Duty Duty { get; set; }
        public string JobName { get; set; }

        /// <summary>
        /// Boards produced.
        /// </summary>
        public int Capacitaty { get; set; }

        /// <summary>
        /// Production day the record counts for: a day starts at the shift time, so a night
        /// shift past midnight still belongs to the day before.
        /// </summary>
        public DateTime ProduceDate { get; set; }

        /// <summary>
        /// The record belongs to the current production day.
        /// </summary>
        [JsonIgnore]
        public bool IsToday => ProduceDate == ProduceDay(DateTime.Now);

        /// <summary>
        /// Starts the record's summary: the production day it counts for and no boards yet.
        /// </summary>
        public void SetResultSummary()
        {
            ProduceDate = ProduceDay(DateTime.Now);
            Capacitaty = 0;
        }

        private DateTime ProduceDay(DateTime time)
        {
            return (time - ShiftTime.TimeOfDay).Date;
        }
    }
}
