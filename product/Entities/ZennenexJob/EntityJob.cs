using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.CalibrationLib.CameraStageAngleCalibration;
using Zennenex.Database;
using Zennenex.JobDesigner.ViewModel;

namespace Zennenex.Entities.ZennenexJob
{
    /// <summary>
    /// A job (料号): board format, mark search parameters, registration and resist settings.
    /// Its layers, shared marks and shared divide lines are rows of the job database and are read
    /// afresh on every Get call, so callers may change what they get without touching the store.
    /// </summary>
    public class EntityJob : IDbEntity
    {
        #region 基本信息
        public int ID { get; set; }
        public string Name { get; set; }
        public JobType JobType { get; set; }
        public JobState State { get; set; }
        public DateTime LastModify { get; set; }

        /// <summary>
        /// Number of boards to print per layer.
        /// </summary>
        public int Copies { get; set; }

        /// <summary>
        /// Marks (and divide lines) belong to the job and are shared by all layers.
        /// </summary>
        public bool IsMarksShared { get; set; }

        [JsonIgnore]
        public int LayersCount => DBHelper.JobSystem.Query<EntityLayer>(l => l.JobId == ID).Count;
        #endregion

        #region 尺寸
        public double Width { get; set; }
        public double Height { get; set; }
        public double PreMeasuredWidth { get; set; }
        public double PreMeasuredHeight { get; set; }
        public double ReallyWidth { get; set; }
        public double ReallyHeight { get; set; }
        public double REGIONWIDTHM { get; set; }
        public double REGIONHEIGHT { get; set; }
        #endregion

        #region 拼版
        public double FormatWidth { get; set; }
        public double FormatHeight { get; set; }
        public int FormatRows { get; set; }
        public int FormatCols { get; set; }
        public HorizontalMode FormatHorizontalMode { get; set; }
        public VerticalMode FormatVerticalMode { get; set; }
        public double FormatMarginLeft { get; set; }
        public double FormatMarginRIGHT { get; set; }
        public double FormatMarginTop { get; set; }
        public double FormatMarginBottom { get; set; }
        public double FormatThickness { get; set; }
        #endregion

        #region 靶点
        public int MarkBackGround { get; set; }
        public int MarkThreshold { get; set; }
        public double Score { get; set; }
        public int EdgeStrength { get; set; }
        public double OutOfFocusScore { get; set; }
        public double MarkRealX { get; set; }
        public double MarkRealY { get; set; }
        public double MarkRealX_B { get; set; }
        public double MarkRealY_B { get; set; }
        #endregion

        #region 对位
        public AlignmentType RegistrationAlignmentType { get; set; }
        public FlipType RegistrationFlipType { get; set; }
        public ScaleMode RegistrationScaleMode { get; set; }
        public double RegistrationJE { get; set; }
        public double RegistrationPE { get; set; }
        public double RegistrationScaleX { get; set; } = 1;
        public double RegistrationScaleY { get; set; } = 1;
        public double RegistrationOffsetX { get; set; }
        public double RegistrationOffsetY { get; set; }
        #endregion

        #region 干膜
        public double ResistDosage { get; set; }
        public ResistPolarity ResistPolarity { get; set; }
        public int ResistCompensate { get; set; }
        public double ResistBledSpan { get; set; }
        public string ResistProportion { get; set; }
        #endregion

        #region 导航
        /// <summary>
        /// Layers of this job matching the filter (all when null), ordered by side when asked.
        /// </summary>
        public List<EntityLayer> GetLayers(Func<EntityLayer, bool> where, bool orderBySide)
        {
            var layers = DBHelper.JobSystem.Query<EntityLayer>(l => l.JobId == ID && (where == null || where(l)));
            return orderBySide ? layers.OrderBy(l => l.LayerSide).ThenBy(l => l.ID).ToList() : layers;
        }

        /// <summary>
        /// Marks shared by all layers (not bound to a layer).
        /// </summary>
        public List<EntityMarkInfo> GetMarks()
        {
            return DBHelper.JobSystem.Query<EntityMarkInfo>(m => m.JobId == ID && m.LayerId == 0);
        }

        /// <summary>
        /// Divide lines shared by all layers (not bound to a layer).
        /// </summary>
        public List<EntityDivideLine> GetLines()
        {
            return DBHelper.JobSystem.Query<EntityDivideLine>(l => l.JobId == ID && l.LayerId == 0);
        }

        /// <summary>
        /// Replaces measured scale factors by the job's fixed registration scale where one is set
        /// (a value above zero).
        /// </summary>
        public void GetScale(ref double scaleX, ref double scaleY)
        {
            if (RegistrationScaleX > 0) scaleX = RegistrationScaleX;
            if (RegistrationScaleY > 0) scaleY = RegistrationScaleY;
        }
        #endregion
    }
}
