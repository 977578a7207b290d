using System;
using System.Globalization;
using Zennenex.Database;
using Newtonsoft.Json;
using Zennenex.Plugin.Common.Plugins.PLC;
using Zennenex.ProduceInfo.Info.HardwareInfo;

namespace Zennenex.ProduceInfo
{
    /// <summary>
    /// The production record of one exposed board side: the layer exposed and the board format. It
    /// is stored as the RecordInfo (JSON) of a row of the exposure database.
    /// </summary>
    public class JobProduceInfo
    {
        public string JobName { get; set; }

        public LayerInfo layerInfo { get; set; }

        public BoardInfo BoardInfo { get; set; }

        /// <summary>One line telling the record, set by SetResultSummary.</summary>
        public string ResultSummary { get; set; }

        public DateTime RecordTime { get; set; }

        /// <summary>Sets the record time and the summary line from the layer's details.</summary>
        public void SetResultSummary()
        {
            RecordTime = DateTime.Now;
            var l = layerInfo;
            ResultSummary = l == null
                ? JobName
                : string.Format(CultureInfo.InvariantCulture, "{0} {1} side {2} on {3}: {4} boards, exposure {5}s, alignment {6}s, scale X {7:F6} Y {8:F6}",
                    JobName, l.Name, l.LayerSide, l.TableName, l.ExposureSum, l.ExposureTotalTime, l.AlignmentTime,
                    l.AlignmentInfo?.ScaleX ?? 1, l.AlignmentInfo?.ScaleY ?? 1);
        }

        /// <summary>
        /// Stores the record in the row with the board index when it is one already written (the
        /// blank row the auxiliary text step inserts), else in a new row; returns the row's ID.
        /// </summary>
        public int Save(int boardIndex)
        {
            var row = new EntityProduceInfo { ID = boardIndex, JobName = JobName, RecordInfo = JsonConvert.SerializeObject(this) };
            return DBHelper.ExposureSystem.Save(row);
        }
    }
}
