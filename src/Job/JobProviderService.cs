/*
 * Loads the print job picked in the ready-to-print job list and turns it into the runtime data
 * that exposure and alignment read: layers per side, geometry regions, alignment marks per table,
 * partition rectangles and board placements inside a panel. LoadJob drives the whole sequence.
 * LoadLayers fills Layers and the per-side LayerTransform. Geometry, marks and partitions are then
 * read and checked in raw job coordinates, and only after that are marks and geometry moved in
 * place through LayerTransform. All steps share this instance's state, so their order inside
 * LoadJob matters, and any failure unloads the job and shows the message. InnerMarks recomputes
 * table-space mark positions on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zennenex.CalibrationLib;
using Zennenex.CalibrationLib.FlyPhotoOffsetCalibration;
using Zennenex.CommonUI.Winform.Commons;
using Zennenex.Database;
using Zennenex.Entities;
using Zennenex.Entities.Enums;
using Zennenex.Entities.ZennenexJob;
using Zennenex.JobDesigner.ViewModel;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Core;
using Zennenex.Kernal.Thread;
using Zennenex.MsgQueue;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;
using Zennenex.Services.Alignment;
using Zennenex.Services.Exceptions;
using Zennenex.Services.Resources;

namespace Zennenex.Services.Job
{
    /// <summary>
    /// One shared instance is created when the type initialises and exposed through Instance; the
    /// public constructor can still make others.
    /// </summary>
    [Guid("92738395-EF8D-407E-8642-44E9B6DD7315")]
    public class JobProviderService : ServiceBase
    {
        private static readonly JobProviderService _instance = new JobProviderService();
        /// <summary>
        /// Holds one matrix per layer side, filled by LoadLayers and cleared at the start of every
        /// load. ResetMark, LoadPartitions and the geometry step in LoadJob index it by side, so a
        /// side needs an entry here before those run.
        /// </summary>
        public Dictionary<LayerSide, Matrix> LayerTransform = new Dictionary<LayerSide, Matrix>();

        public JobProviderService() :
            base(RX.GetString("ZENNENEX_SERVICE_JOBPROVIDERSERVICE"))
        {
            // In design mode the job lists are not loaded and no events are bound.
            if (Global.DesignMode) return;
            InitializeViewModel();
        }

        public static JobProviderService Instance
        {
            get { return _instance; }
        }

        /// <summary>
        ///     当前Job载入事件
        /// </summary>
        public EventHandler<EventArgs> CurrentJobLoaded;

        /// <summary>
        /// The two views are bound to each other in InitializeViewModel; the finished view's
        /// reprint and the ready view's load, unload and edit actions drive this service.
        /// </summary>
        public UcJobsViewModel viewModelReadToPrint { get; private set; } = new UcJobsViewModel();
        public UcJobsViewModel viewModelEndPrint { get; private set; } = new UcJobsViewModel();

        /// <summary>
        ///     当前曝光JOB
        /// </summary>
        public EntityJob CurrentJob { get; private set; }

        /// <summary>
        ///     当前曝光层
        /// </summary>
        public IDictionary<LayerSide, EntityLayer> Layers { get; private set; }

        /// <summary>
        ///     CamRegion
        /// </summary>
        public IDictionary<EntityLayer, EntityGeoms> Geoms { get; set; }

        /// <summary>
        ///     配置选项
        /// </summary>
        public IDictionary<ITableConfiguration, Dictionary<LayerSide, IEnumerable<EntityMarkInfo>>> Marks { get; set; }

        /// <summary>
        ///     辅助文字配置
        /// </summary>
        public IDictionary<LayerSide, EntityAuxiliaryText> AuxiliaryText { get; private set; }

        /// <summary>
        ///     分区信息
        /// </summary>
        public IDictionary<LayerSide, IEnumerable<(int No /*index*/, RectD R /*中心点*/)>> Partitions { get; set; }

        /// <summary>
        ///     当前拼板中的板反索引
        /// </summary>
        public UInt16 BoardIndex { get; set; }

        /// <summary>
        ///     开启对位
        /// </summary>
        public Boolean NeedAlignment => CurrentJob.RegistrationAlignmentType != AlignmentType.NoAlignment;

        /// <summary>
        /// 取区域内坐标, 相ex进行板反转
        /// </summary>
        public IEnumerable<(RectD R, DefaultExposurePos Pos)> LocalRegions { get; private set; } = null;

        /// <summary>
        /// 取区域内坐标
        /// </summary>
        public RectD PcbRegion { get; private set; }

        /// <summary>
        /// The alignment marks of each table's current side, placed on the table: each region's
        /// default matrix maps the marks into its region and the locator location moves them into
        /// exposure coordinates. A reverse side lies turned over, mirrored as the job's flip type
        /// says about its board's centre, or with several boards in the 对位口 flip mode about the
        /// valid area's, as GetRegionMarks flips the regions. Built afresh on every read; a table
        /// whose default matrices are not set yet has none.
        /// </summary>
        public IDictionary<ITableConfiguration, List<RuntimeMarkInfo>> InnerMarks => Marks.ToDictionary(t => t.Key, t =>
        {
            var matrices = ZennenexContext.GetDefaultMatrices(t.Key.Name);
            var side = t.Key.CurrentLayserSide;
            if (matrices == null || !t.Value.TryGetValue(side, out var marks) || marks == null)
                return new List<RuntimeMarkInfo>();
            // The locator location is added last, after both the default matrix and the flip, so
            // the whole mark set is shifted into exposure coordinates as one piece.
            var lol = t.Key.LocatorLocation.ToVector();
            Func<RectD, Matrix> turnOver = r =>
            {
                // Front-side tables get the identity matrix, so only reverse-side marks are
                // mirrored.
                if (side != LayerSide.Reverse) return Matrix.CreateDefault();
                // With several default matrices in 对位口 mode, all regions mirror about the centre
                // of the valid area instead of about their own centre. For example, a 600 by 400
                // valid area mirrors about (300, 200).
                var c = AlignmentConfiguration.Instance.BoardFlipMode == Plugin.Common.Plugins.Platforms.BoardFlipMode.对位口 && matrices.Count > 1
                    ? new PointD(AlignmentConfiguration.Instance.ValidAreaWidth / 2, AlignmentConfiguration.Instance.ValidAreaHeight / 2) : r.Center;
                // 上下翻转 mirrors Y about the centre's Y. Any other flip type mirrors X about the
                // centre's X.
                return CurrentJob.RegistrationFlipType == CalibrationLib.CameraStageAngleCalibration.FlipType.上下翻转
                    ? Matrix.CreateDefault().Scale(1, -1, 0, c.Y) : Matrix.CreateDefault().Scale(-1, 1, c.X, 0);
            };
            // One runtime mark is produced per region and mark, so 2 default matrices and 3 marks
            // give 6 entries. Layers must hold the current side, because its light type is read
            // through the indexer.
            return matrices.SelectMany(m =>
            {
                var flip = turnOver(m.Key);
                return marks.Select(mk => new RuntimeMarkInfo(mk, flip.Transform(m.Value.Transform(new PointD(mk.CenterX, mk.CenterY))) + lol, Layers[side].LightType));
            }).ToList();
        });

        /// <summary>
        ///     Flip
        /// </summary>
        private Matrix GetLayerTransform(RotateFlipType rotateFlip, RectD CamRegion)
        {
            // Starts from identity, so a value not listed in the switch, including no rotation,
            // returns an unchanged matrix.
            var m = Matrix.CreateDefault();

            switch (rotateFlip)
            {
                case RotateFlipType.Rotate90FlipNone:
                    // Rotations are built with no centre argument. Only the mirror cases use the
                    // geometry region's centre.
                    m = m.Rotate(Math.PI / 2);
                    break;
                case RotateFlipType.Rotate180FlipNone:
                    m = m.Rotate(Math.PI);
                    break;
                case RotateFlipType.Rotate270FlipNone:
                    m = m.Rotate((Math.PI * 3) / 2);
                    break;
                case RotateFlipType.RotateNoneFlipX:
                    // Mirrors X about the region centre while keeping Y. The FlipX cases below
                    // mirror first and then apply the same rotation as their non-flipped
                    // counterparts.
                    m = m.Scale(-1, 1, CamRegion.Center.X, CamRegion.Center.Y);
                    break;
                case RotateFlipType.Rotate90FlipX:
                    m = m.Scale(-1, 1, CamRegion.Center.X, CamRegion.Center.Y).Rotate(Math.PI / 2);
                    break;
                case RotateFlipType.Rotate180FlipX:
                    m = m.Scale(-1, 1, CamRegion.Center.X, CamRegion.Center.Y).Rotate(Math.PI);
                    break;
                case RotateFlipType.Rotate270FlipX:
                    m = m.Scale(-1, 1, CamRegion.Center.X, CamRegion.Center.Y).Rotate((Math.PI * 3) / 2);
                    break;
            }

            return m;
        }

        /// <summary>
        /// Used when marks are shared across the job, so the division lines also come from the job
        /// rather than from a layer.
        /// </summary>
        private IEnumerable<EntityDivideLine> LoadLines()
        {
            return CurrentJob.GetLines().ToList();
        }

        /// <summary>
        /// Builds, for each side in Layers, numbered rectangles that cut the raw geometry region
        /// along the job's division lines. Each rectangle is then carried through that side's
        /// LayerTransform. LoadJob calls this before ResetMark and the geometry transform, so the
        /// marks and region checked here are still in raw coordinates.
        /// </summary>
        private IDictionary<LayerSide, IEnumerable<ValueTuple<int, RectD>>> LoadPartitions()
        {
            return Layers.ToDictionary(c => c.Key, c =>
            {
                var sideLayer = c.Value;
                var lines = new List<EntityDivideLine>();
                if (CurrentJob == null) return null;

                // Only Normal jobs read division lines and check marks. Other job types keep an
                // empty line list, which yields a single rectangle, and they skip the mark check,
                // whose Marks entries are empty for them.
                if (CurrentJob.JobType != JobType.Normal)
                {
                }
                else
                {
                    if (CurrentJob.IsMarksShared)
                    {
                        lines = LoadLines().ToList();
                    }
                    else
                    {
                        if (sideLayer == null) return null;
                        lines = sideLayer.GetLines().ToList();
                    }

                    // Takes the marks of the first table only, which needs Marks to be built first
                    // and to hold at least one table.
                    var mks = Marks.FirstOrDefault().Value[sideLayer.LayerSide].ToList();
                    RectD GeomRegion = new RectD(Geoms[sideLayer].LocationX, Geoms[sideLayer].LocationY, Geoms[sideLayer].Width, Geoms[sideLayer].Height);

                    //检查靶点是否在图形区域竟然这宽度中
                    var MarksOutOfGeomRegion = mks.Where(m => !GeomRegion.Contains(new PointD(m.CenterX, m.CenterY))).ToList();
                    // Any mark outside the raw geometry region stops the load. The message lists
                    // those marks' coordinates joined as "(x1,y1)(x2,y2)".
                    if (MarksOutOfGeomRegion != null && MarksOutOfGeomRegion.Count > 0)
                    {
                        //取靶点坐标
                        var positions = MarksOutOfGeomRegion.Aggregate("", (m, n) => m + $"({n.CenterX},{n.CenterY})");
                        var msg = $@"有靶点不在区域内{System.Environment.NewLine}层名称-{sideLayer.Name}{System.Environment.NewLine}区域外靶点坐标{positions}{System.Environment.NewLine}图形区域{GeomRegion}";
                        throw new JobServiceException(0, msg);
                    };
                }

                // LineFlag 0 lines give horizontal cuts at their Y, and LineFlag 1 lines give
                // vertical cuts at their X.
                var rows = lines.Where(line => line.LineFlag == 0).Select(line => line.PointY).ToList();
                var cols = lines.Where(line => line.LineFlag == 1).Select(line => line.PointX).ToList();

                // The region's own edges are added 0.1 outside, so the outer cells fully cover the
                // geometry. For a region at (0,0) of size 200 by 100 with one row line at Y 50,
                // rows become -0.1, 50, 100.1 and cols become -0.1, 200.1, giving regions 0 and 1.
                rows.Add(Geoms[sideLayer].LocationY - 0.1);
                rows.Add(Geoms[sideLayer].LocationY + Geoms[sideLayer].Height + 0.1);
                cols.Add(Geoms[sideLayer].LocationX - 0.1);
                cols.Add(Geoms[sideLayer].LocationX + Geoms[sideLayer].Width + 0.1);

                // Sorting makes each adjacent pair a top/bottom or left/right boundary, whatever
                // order the lines were stored in.
                rows = rows.OrderBy(y => y).ToList();
                cols = cols.OrderBy(x => x).ToList();
                var index = 0;
                var adRegions = new List<ValueTuple<int, RectD>>();
                // Numbering runs row by row, left to right, starting at 0.
                for (int i = 0; i < rows.Count - 1; i++)
                {
                    double top = rows[i];
                    double bottom = rows[i + 1];

                    for (int j = 0; j < cols.Count - 1; j++)
                    {
                        double left = cols[j];
                        double right = cols[j + 1];

                        adRegions.Add(new ValueTuple<int, RectD>(index, LayerTransform[c.Key].Transform(new RectD(new PointD(left, top), new PointD(right, bottom)))));
                        index++;
                    }
                }

                return adRegions.AsEnumerable();
            });
        }

        private void InitializeViewModel()
        {
            // Each view model loads its own job list: jobs ready to print and jobs already
            // printed.
            viewModelReadToPrint.LoadAllJob(UcJobViewType.ReadyPrint);
            viewModelEndPrint.LoadAllJob(UcJobViewType.FinishPrint);

            viewModelReadToPrint.BindReAndEndPrint(viewModelEndPrint);
            viewModelEndPrint.BindReAndEndPrint(viewModelReadToPrint);
            viewModelEndPrint.RePrintHanler += RePrint;

            //bind event
            viewModelReadToPrint.SetCurrnetPrintJobHandler += LoadJob;
            viewModelReadToPrint.UnloadJobHandler += UnloadJob;
            viewModelReadToPrint.JobEditHandler += JobEditChange;
            MQTT.Instance.AutoLoadJob += viewModelReadToPrint.Event_AutoLoadJob;
        }

        /// <summary>
        /// Returns null when no job is loaded, or when the layer is null and marks are not shared.
        /// With shared marks, the job-wide marks and their count check are used instead of this
        /// layer's.
        /// </summary>
        private IEnumerable<EntityMarkInfo> LoadMarks(EntityLayer layerInfo)
        {
            if (CurrentJob == null) return null;

            ////靶点共用
            if (CurrentJob.IsMarksShared)
            {
                return LoadMarks();
            }

            if (layerInfo == null) return null;
            var mks = layerInfo.GetMarks().ToList();
            var markCount = mks.Count;

            // When alignment is on, Normal jobs need at least 3 marks on the layer and other types
            // need at least 2. Too few raises alarm 7013 and throws, which aborts LoadJob.
            if (CurrentJob.JobType == JobType.Normal)
            {
                if (NeedAlignment && markCount < 3)
                {
                    var message = RX.GetString("ZENNENEX_SERVICE_MARKS_COUNT_MSG", markCount, layerInfo.Name);
                    RaiseAlarm(7013, message, AlarmLevel.Error, AlarmRelease.Ok);
                    throw new JobServiceException(7013, message);
                }
            }
            else
            {
                if (NeedAlignment && markCount < 2)
                {
                    var message = RX.GetString("ZENNENEX_SERVICE_MARKS_COUNT_MSG", markCount, layerInfo.Name);
                    RaiseAlarm(7013, message, AlarmLevel.Error, AlarmRelease.Ok);
                    throw new JobServiceException(7013, message);
                }
            }

            return mks;
        }

        private void RePrint(UcJobsViewModel.JobView jobView)
        {
            // The reprinted job is reloaded only if it has the same name as the loaded job.
            var job = jobView.internalJob as EntityJob;
            if (CurrentJob != null && job.Name == CurrentJob.Name)
            {
                LoadJob(job);
            }
        }

        /// <summary>
        /// Moves every mark of every table, in place, through the transform of its side. Marks are
        /// freshly loaded on each LoadJob, and this runs once per load, so each mark is transformed
        /// exactly once.
        /// </summary>
        private void ResetMark()
        {
            Marks.ForAll(c =>
            {
                c.Value.ForAll(m =>
                {
                    m.Value.ForAll(n =>
                    {
                        var pt = new PointD(n.CenterX, n.CenterY);
                        pt = LayerTransform[m.Key].Transform(pt);
                        n.CenterX = pt.X;
                        n.CenterY = pt.Y;
                    });
                });
            });
        }

        private void LoadLayers(EntityJob jobInfo)
        {
            // An empty layer list aborts the load with a JobServiceException.
            var layers = jobInfo.GetLayers(null, true).ToList();
            if (!layers.Any())
                throw new JobServiceException(0, RX.GetString( "ZENNENEX_SERVICE_LAYERS_IS_NULL", jobInfo.Name));

            var front = layers.Count(l => l.LayerSide == LayerSide.Front);
            var reversal = layers.Count(l => l.LayerSide == LayerSide.Reverse);

            // For non-Normal jobs, a front or reverse count other than one raises an alarm but
            // does not stop the load.
            if (front != 1 && jobInfo.JobType != JobType.Normal)
            {
                var message = RX.GetString("ZENNENEX_SERVICE_LAYERS_COUNT_MSG", LayerSide.Front, front, jobInfo.Name);
                RaiseAlarm(7016, message, AlarmLevel.Error, AlarmRelease.Ok);
            }

            if (reversal != 1 && jobInfo.JobType != JobType.Normal)
            {
                var message = RX.GetString("ZENNENEX_SERVICE_LAYERS_COUNT_MSG", LayerSide.Reverse, reversal, jobInfo.Name);
                RaiseAlarm(7017, message, AlarmLevel.Error, AlarmRelease.Ok);
            }

            // A side is stored only when exactly one layer has it. Two front layers leave the
            // front side out of Layers and LayerTransform.
            if (front == 1)
            {
                var cRegion = layers.FirstOrDefault(c => c.LayerSide == LayerSide.Front).GetGeoms();
                // The transform is built from the layer geometry's rotate type and its raw region,
                // whose centre is the mirror point for the FlipX cases.
                LayerTransform[LayerSide.Front] = GetLayerTransform((RotateFlipType)cRegion.RotateType, new RectD(new PointD(cRegion.LocationX, cRegion.LocationY), new SizeD(cRegion.Width, cRegion.Height)));
                Layers[LayerSide.Front] = layers.FirstOrDefault(c => c.LayerSide == LayerSide.Front);
            }

            if (reversal == 1)
            {
                var cRegion = layers.FirstOrDefault(c => c.LayerSide == LayerSide.Reverse).GetGeoms();
                LayerTransform[LayerSide.Reverse] = GetLayerTransform((RotateFlipType)cRegion.RotateType, new RectD(new PointD(cRegion.LocationX, cRegion.LocationY), new SizeD(cRegion.Width, cRegion.Height)));
                Layers[LayerSide.Reverse] = layers.FirstOrDefault(c => c.LayerSide == LayerSide.Reverse);
            }
        }

        private void InitializeLocalInfo()
        {
            var regions = new List<ValueTuple<RectD, DefaultExposurePos>>();

            // PcbRegion is one board at the origin, sized by the job's format width and height.
            PcbRegion = new RectD(0, 0, CurrentJob.FormatWidth, CurrentJob.FormatHeight);

            // Row and column counts below 1 are treated as 1.
            int rows = Math.Max(1, CurrentJob.FormatRows);
            int cols = Math.Max(1, CurrentJob.FormatCols);

            if (rows == 1 && cols == 1) //单拼一定是默认的单拼
            {
                regions.Add(new ValueTuple<RectD, DefaultExposurePos>(PcbRegion, DefaultExposurePos.BottonLeft));
            }
            else
            {
                #region Region

                double bW = AlignmentConfiguration.Instance.BoundaryWidth;
                double bH = AlignmentConfiguration.Instance.BoundaryHeight;
                double oW = AlignmentConfiguration.Instance.BoundaryOutWidth;
                double oH = AlignmentConfiguration.Instance.BoundaryOutHeight;

                PointD origin = PointD.Zero; //原点
                SizeD vSize = new SizeD(AlignmentConfiguration.Instance.ValidAreaWidth, AlignmentConfiguration.Instance.ValidAreaHeight); //图形范围

                // A multi-board layout needs a positive valid area. Otherwise alarm 7100 is raised
                // and the load stops.
                if (vSize.Width <= 0 || vSize.Height <= 0)
                {
                    var msg = RX.GetString("ZENNENEX_SERVICE_FORMAT_INFO_IS_INVALID", origin, vSize);
                    this.RaiseAlarm(7100, msg, AlarmLevel.Error, AlarmRelease.Ok);
                    throw new JobServiceException(11, msg);
                }

                // Cell size is the valid area less the inner boundaries and both outer margins,
                // shared equally. For example, width 600, 2 columns, bW 10 and oW 20 give (600 -
                // 10 - 40) / 2 = 275.
                double height = (vSize.Height - (rows - 1) * bH - 2 * oH) / rows;
                double width = (vSize.Width - (cols - 1) * bW - 2 * oW) / cols;
                var exposurePositionArrangement = InitializeExposurePos(rows, cols);
                for (int row = 0; row < rows; row++)
                {
                    double y = row * height;

                    if (rows > 1 || cols > 1)
                        y = y + row * bH + oH;

                    {
                        for (int col = 0; col < cols; col++)
                        {
                            // Each cell starts after the cells before it, their boundaries and the
                            // outer margin. In the example, column 0 starts at 20 and column 1 at
                            // 275 + 10 + 20 = 305, ending at 580.
                            double x = col * width;

                            if (rows > 1 || cols > 1)
                                x = x + col * bW + oW;

                            var pt = origin.Offset(x, y);

                            var sr = new RectD(pt, new SizeD(width, height));
                            // The cell's exposure position is looked up by row and column from
                            // InitializeExposurePos, which lists every pair for the counts passed.
                            regions.Add(new ValueTuple<RectD, DefaultExposurePos>(sr, exposurePositionArrangement.FirstOrDefault(c => c.Item1.Item2 == col && c.Item1.Item1 == row).Item2));
                        }
                    }
                }
                #endregion
            }

            //拼版 由左下角转换到右上角. 图形文件默认以
            regions = regions.Select(r =>
            {
                double left = r.Item1.Left, bottom = r.Item1.Bottom;
                switch (r.Item2)
                {
                    case DefaultExposurePos.BottonLeft ://图形位置不需要转换
                        break;
                    case DefaultExposurePos.TopLeft:
                        bottom = r.Item1.Bottom + (r.Item1.Height - CurrentJob.FormatHeight);
                        break;
                    case DefaultExposurePos.BottonRight:
                        left = r.Item1.Left + (r.Item1.Width - CurrentJob.FormatWidth);
                        break;
                    case DefaultExposurePos.TopRight:
                        left = r.Item1.Left + (r.Item1.Width - CurrentJob.FormatWidth);
                        bottom = r.Item1.Bottom + (r.Item1.Height - CurrentJob.FormatHeight);
                        break;
                    default:
                        throw new AlignmentServiceException(0, "不支持这种拼版方式");
                }
                return new ValueTuple<RectD, DefaultExposurePos>(new RectD(new PointD(left, bottom), new SizeD(CurrentJob.FormatWidth, CurrentJob.FormatHeight)), r.Item2);
            }).ToList();
            LocalRegions = regions;
        }

        /// <summary>
        /// Gives the anchor corner of each cell. For one row of two, the left cell anchors right
        /// and the right cell anchors left, so both boards lie toward the boundary between them.
        /// The 2 by 2 layout uses Top corners for row 0 and Botton corners for row 1. Every other
        /// layout uses BottonLeft.
        /// </summary>
        private IEnumerable<(ValueTuple<int, int> RowCol, DefaultExposurePos pos)> InitializeExposurePos(int rows, int cols)
        {
            List<ValueTuple<ValueTuple<int, int>, DefaultExposurePos>> results = new List<ValueTuple<ValueTuple<int, int>, DefaultExposurePos>>();

            if (rows == 1 && cols == 2)
            {
                results.Add(new ValueTuple<ValueTuple<int, int>, DefaultExposurePos>(new ValueTuple<int, int>(0, 0),DefaultExposurePos.BottonRight));
                results.Add(new ValueTuple<ValueTuple<int, int>, DefaultExposurePos>(new ValueTuple<int, int>(0, 1),DefaultExposurePos.BottonLeft));
            }

            else if (rows == 2 && cols == 2)
            {
                results.Add(new ValueTuple<ValueTuple<int, int>, DefaultExposurePos>(new ValueTuple<int, int>(0, 0),DefaultExposurePos.TopRight));
                results.Add(new ValueTuple<ValueTuple<int, int>, DefaultExposurePos>(new ValueTuple<int, int>(0, 1),DefaultExposurePos.TopLeft));
                results.Add(new ValueTuple<ValueTuple<int, int>, DefaultExposurePos>(new ValueTuple<int, int>(1, 0),DefaultExposurePos.BottonRight));
                results.Add(new ValueTuple<ValueTuple<int, int>, DefaultExposurePos>(new ValueTuple<int, int>(1, 1),DefaultExposurePos.BottonLeft));
            }
            else
            {
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        results.Add(new ValueTuple<ValueTuple<int, int>, DefaultExposurePos>(new ValueTuple<int, int>(row, col),DefaultExposurePos.BottonLeft));
                    }
                }
            }
            return results;
        }

        private void LoadJob(EntityJob jobInfo)
        {
            try
            {
                // A different job cannot replace one that is exposing. The same job can be
                // reloaded even while exposing.
                if (CurrentJob != null)
                {
                    if (jobInfo.Name != CurrentJob.Name && CurrentJob.State == JobState.Exposing)
                    {
                        CustomMessageBox.Warn($"{CurrentJob.Name} 正在曝光，先停止该料号再载入");
                        return;
                    }
                }

                CurrentJob = jobInfo;

                // A null job clears CurrentJob and still raises CurrentJobLoaded, so listeners see
                // the unload.
                if (jobInfo == null)
                {
                    CurrentJobLoaded?.Invoke(this, EventArgs.Empty);
                    return;
                }

                Layers = new Dictionary<LayerSide, EntityLayer>();

                Layers.Clear();
                Geoms?.Clear();
                Marks?.Clear();
                // Cleared so that a side missing from the new job keeps no transform from the
                // previous job.
                LayerTransform.Clear();
                Partitions?.Clear();

                LoadLayers(jobInfo);

                Geoms = Layers.ToDictionary(c => c.Value, c => c.Value.GetGeoms());

                // Marks are loaded per table and per side only for Normal jobs. Other types get
                // empty side maps, which LoadPartitions and InnerMarks treat as no marks.
                if (jobInfo.JobType == JobType.Normal)
                {
                    Marks = TableManager.Instance.Tables.ToDictionary(c => c, c => Layers.ToDictionary(m => m.Key, m =>
                      {
                          return LoadMarks(m.Value);
                      }));
                }
                else
                {
                    Marks = TableManager.Instance.Tables.ToDictionary(c => c, c => new Dictionary<LayerSide,IEnumerable<EntityMarkInfo>>());
                }

                // Partitions must follow Marks and Geoms, which it reads, and must precede
                // ResetMark and the geometry transform, because its mark check compares raw
                // coordinates.
                Partitions = LoadPartitions();

                ResetMark();

                // The geometry regions are changed in place through their side's transform, after
                // partitions have already been cut from the raw values.
                Geoms.ForAll(m =>
                {
                    RectD geomRegion = new RectD(new PointD(m.Value.LocationX, m.Value.LocationY), new SizeD(m.Value.Width, m.Value.Height));
                    geomRegion = LayerTransform[m.Key.LayerSide].Transform(geomRegion);
                    m.Value.LocationX = geomRegion.Location.X;
                    m.Value.LocationY = geomRegion.Location.Y;
                    m.Value.Width = geomRegion.Width;
                    m.Value.Height = geomRegion.Height;
                });

                AuxiliaryText = Layers.ToDictionary(c => c.Key, c => c.Value.GetAuxiliaryText());

                BoardIndex = 0;
                // Needs CurrentJob set, because it reads the format size and counts.
                InitializeLocalInfo();

                // Alignment results from any earlier job are cleared before tables take the new
                // sides.
                ZennenexContext.ClearAlignment();
                ResetTableLayerSide();
                // Runs after ResetTableLayerSide because the one-side check looks up the layer by
                // each table's FirstLayerSide.
                CheckFlyPhotoConditions(TableManager.Instance.Tables.Where(i => i.Enable).ToList(), CurrentJob);
                CurrentJobLoaded?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                // Any failure, including the fly-photo checks, leaves no job loaded and shows the
                // message. CurrentJobLoaded is not raised on this path.
                CurrentJob = null;
                Layers = new Dictionary<LayerSide, EntityLayer>();

                Layers.Clear();
                Geoms?.Clear();
                Marks?.Clear();
                Partitions?.Clear();
                MessageBox.Show(e.Message);
            }
        }

        private void ResetTableLayerSide()
        {
            TableManager.Instance.Tables.ForAll(c =>
            {
                // Each table starts with the first side Layers enumerates. A job with fewer than
                // two stored layers cannot run BothSide, so such tables are switched to OneSide.
                c.FirstLayerSide = Layers.Keys.FirstOrDefault();
                if (Layers.Count < 2 && c.WorkMode == WorkMode.BothSide)
                    c.WorkMode = WorkMode.OneSide;
            });
        }

        private void CheckFlyPhotoConditions(List<ITableConfiguration> tables, EntityJob jobInfo)
        {
            // The checks run only for fly-photo alignment in MotionPhotoMotion mode. Otherwise the
            // method returns without checking.
            if (jobInfo.RegistrationAlignmentType == AlignmentType.FlyPhoto && AlignmentConfiguration.Instance.PhotoMode == PhotoMode.MotionPhotoMotion)
            {
                var sbErrMsgAll = new System.Text.StringBuilder(255);

                foreach (var table in tables)
                {
                    string errMsgsingle = null;
                    var result = CalibrationResultHelper.GetResult<FlyPhotoOffsetCalibrationResult>(ca => ca.PlatFormName == table.Name);
                    // A table without a fly-photo calibration result stops the load at once with
                    // alarm 7403.
                    if (result == null)
                    {
                        this.RaiseAlarm((uint)7403, $"飞拍条件检查不通过", AlarmLevel.Error, AlarmRelease.Ok);
                        throw new Exception($"当前为飞拍模式\r\n但是【{table.Name}】没有进行【飞拍标定】");
                    }
                    
                    // Layers are read again from the job, so BothSide checks every layer the job
                    // has, not just those kept in Layers.
                    var layers = jobInfo.GetLayers(null, true);
                    if (table.WorkMode == WorkMode.BothSide)
                    {
                        foreach (var layer in layers)
                        {
                            // The allowed range is inclusive at both ends. With limits 100 to 200,
                            // an exposure time of 250 adds a message and 200 does not.
                            if (!(layer.ExposureTime >= result.FlyPhotoExposureLower && layer.ExposureTime <= result.FlyPhotoExposureUp))
                            {
                                errMsgsingle += $"当前料号[{layer.LayerSide}]的曝光时间为[{layer.ExposureTime}]  ";
                            }
                        }
                    }
                    else if (table.WorkMode == WorkMode.OneSide)
                    {
                        // If no layer matches the table's first side, the lookup returns null and
                        // there is no exposure time to check.
                        var layer = layers.Where(c => c.LayerSide == table.FirstLayerSide).FirstOrDefault();
                        if (layer != null && !(layer.ExposureTime >= result.FlyPhotoExposureLower && layer.ExposureTime <= result.FlyPhotoExposureUp))
                        {
                            errMsgsingle += $"当前料号[{layer.LayerSide}]的曝光时间为[{layer.ExposureTime}]";
                        }
                    }
                    // The string stays null unless some layer failed, so only failing tables add
                    // lines to the combined message.
                    if (errMsgsingle != null)
                    {
                        sbErrMsgAll.AppendLine(errMsgsingle);
                        sbErrMsgAll.AppendLine($"{table.Name}的飞拍曝光时间上下限为[{result.FlyPhotoExposureLower}-{result.FlyPhotoExposureUp}]\r\n");
                    }
                }

                // All tables are checked before the first throw, so one message lists every
                // failing table.
                if (!string.IsNullOrEmpty(sbErrMsgAll.ToString()))
                {
                    this.RaiseAlarm((uint)7400, $"飞拍条件检查不通过", AlarmLevel.Warning, AlarmRelease.Ok);
                    throw new Exception($"当前为飞拍模式\r\n但是飞拍标定的'曝光时间'不满足当前运行条件\r\n{sbErrMsgAll.ToString()}\r\n");
                }

                // The table's left Y maximum velocity must exactly equal the calibrated speed.
                if (!tables.TrueForAll(t => t.CoordAlgnmentLeft.Y.MaxVelocity == CalibrationResultHelper.GetResult<FlyPhotoOffsetCalibrationResult>(ca => ca.PlatFormName == t.Name).Speed))
                {
                    this.RaiseAlarm((uint)7401, $"飞拍条件检查不通过", AlarmLevel.Warning, AlarmRelease.Ok);
                    throw new Exception($"当前为飞拍模式\r\n但是飞拍标定的【速度】不满足当前运行条件");
                }

                // Fly photo is refused when any side has been cut into more than one partition.
                if (Partitions.Any(c => c.Value.Count() > 1))
                {
                    this.RaiseAlarm((uint)7402, $"飞拍条件检查不通过", AlarmLevel.Warning, AlarmRelease.Ok);
                    throw new Exception($"当前为飞拍模式\r\n分区对位料号不能使用飞拍功能");
                }
            }
        }

        public void RefreshDb()
        {
            viewModelReadToPrint.RefreshDb();
            viewModelEndPrint.RefreshDb();
        }

        /// <summary>
        ///     曝光状态
        /// </summary>
        public void ChangeJobState(JobState jobState)
        {
            // With no job loaded nothing is written. Otherwise the new state is saved to the job
            // database and the ready-to-print view is refreshed.
            if (CurrentJob == null) return;
            CurrentJob.State = jobState;
            DBHelper.JobSystem.Update<EntityJob>(CurrentJob);
            viewModelReadToPrint.Refresh();
        }

        public void UnloadJob(EntityJob jobInfo)
        {
            // Only the loaded job can be unloaded, matched by name. Its state returns to Waiting
            // before it is dropped and listeners are told.
            if (CurrentJob != null && jobInfo.Name == CurrentJob.Name)
            {
                ChangeJobState(JobState.Waiting);
                CurrentJob = null;
                Layers.Clear();
                CurrentJobLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        public void JobEditChange(EntityJob job)
        {
            // An edit to the loaded job reloads it through the full LoadJob sequence, and edits to
            // other jobs are ignored.
            if (CurrentJob != null && CurrentJob.Name == job.Name)
            {
                LoadJob(job);
            }
        }

        /// <summary>
        /// Reads the marks shared by the whole job and needs a loaded job. The count rule matches
        /// the per-layer version: at least 3 marks for Normal jobs and 2 for others when alignment
        /// is on, otherwise alarm 7013 and throw.
        /// </summary>
        public IEnumerable<EntityMarkInfo> LoadMarks()
        {
            var mks = CurrentJob.GetMarks().ToList();
            var markCount = mks.Count;
            //判断
            if (CurrentJob.JobType == JobType.Normal)
            {
                if (NeedAlignment && markCount < 3)
                {
                    var message = RX.GetString("ZENNENEX_SERVICE_MARKS_COUNT_MSG", markCount, CurrentJob.Name);
                    RaiseAlarm(7013, message, AlarmLevel.Error, AlarmRelease.Ok);
                    throw new JobServiceException(7013, message);
                }
            }
            else
            {
                if (NeedAlignment && markCount < 2)
                {
                    var message = RX.GetString("ZENNENEX_SERVICE_MARKS_COUNT_MSG", markCount, CurrentJob.Name);
                    RaiseAlarm(7013, message, AlarmLevel.Error, AlarmRelease.Ok);
                    throw new JobServiceException(7013, message);
                }
            }

            return mks;
        }
    }
}
