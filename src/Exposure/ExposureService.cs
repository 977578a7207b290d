/*
 * Plans and runs strip-by-strip scanning exposure for a table of DLP engines. CalculateStripArgs
 * turns the job's PCB region, the calibrated engine offsets and the configured velocity or dosage
 * into motion arguments and per-engine raster rectangles for every strip. PrintStrip then moves
 * the table and drives pulse triggering for one of those strips. TransformCam and
 * AppendAuxiliaryText push alignment matrices and overlay text into the CAM loader. Per-table
 * state such as the alignment result dictionary, the CAM load handle, the cutting cancel handle
 * and the laser handle is read from ZennenexContext under the table's name. CAM-step failures
 * become alarms and a false return, while strip planning throws when engine calibration is
 * ambiguous or a dosage-derived velocity is too low.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Zennenex.Cam.Common.Logic.CamProvider;
using Zennenex.CalibrationLib;
using Zennenex.CalibrationLib.DMDCenterOffsetToDMD0CenterCalibration;
using Zennenex.CommonUI;
using Zennenex.CommonUI.Graph;
using Zennenex.Database;
using Zennenex.Entities;
using Zennenex.Entities.Enums;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Database;
using Zennenex.Kernal.Thread;
using Zennenex.Kernal.Token;
using Zennenex.Kernal.Utity;
using Zennenex.Localization;
using Zennenex.Plugin.Common.Plugins.CaptureRegister;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Plugin.Common.Plugins.Laser.ICP;
using Zennenex.Plugin.Common.Plugins.Laser.Led;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Plugin.Common.Plugins.PLC;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Product.Flow;
using Zennenex.Services.Alignment;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Exceptions;
using Zennenex.Services.Helpers;
using Zennenex.Services.Job;
using Zennenex.Services.MsgQueue.ExposureStatusMsg;
using Zennenex.Services.Resources;
using Matrix = Zennenex.Kernal._2D.Matrix;

namespace Zennenex.Services.Exposure
{
    /// <summary>
    /// The logging and alarm helpers called here without qualification (Info, Dump, Warn, Error,
    /// TraceBegin/TraceEnd, RaiseAlarm) come from ServiceBase, and each takes the table or platform
    /// name first so output is grouped per table.
    /// </summary>
    public class ExposureService : ServiceBase
    {
        /// <summary>
        /// Created once by the static initializer; the private constructor leaves Instance as the
        /// only way to reach it, so the macro registrations in the constructor run a single time.
        /// </summary>
        private static readonly ExposureService _instance = new ExposureService();

        private ExposureService()
            : base(RX.GetString("ZENNENEX_SERVICE_EXPOSURESERVICE"))
        {
            //AuxiliaryContentMacro 宏注册
            AuxiliaryTextHelper.RegisteMacroAction(AuxiliaryContentMacro.MachineSN.ToString(), f => SystemConfiguration.Instance.MachineName);
            // The Date and Time macros use the format text handed to the macro when it is not
            // blank, otherwise yyyy-MM-dd or HH:mm:ss; the machine-name macro ignores its
            // argument.
            AuxiliaryTextHelper.RegisteMacroAction(AuxiliaryContentMacro.Date.ToString(), f => !string.IsNullOrWhiteSpace(f) ? DateTime.Now.ToString(f) : DateTime.Now.ToString("yyyy-MM-dd"));
            AuxiliaryTextHelper.RegisteMacroAction(AuxiliaryContentMacro.Time.ToString(), f => !string.IsNullOrWhiteSpace(f) ? DateTime.Now.ToString(f) : DateTime.Now.ToString("HH:mm:ss"));
        }

        public JobProviderService _jobProviderService;
        public static ExposureService Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Exposes one strip. Preparation on a background handle overlaps with waiting for strip
        /// cutting. After cutting finishes, the current strip is set on the controller and the
        /// preparation is joined. Triggering is then started and the table moves from ScanStart to
        /// ScanEnd at scan velocity. Returns false only when the cutting wait fails; errors in the
        /// scan move propagate to the caller.
        /// </summary>
        public bool PrintStrip(ITableConfiguration table, KeyValuePair<MotionExposureArgs, IReadOnlyList<StripInfo>> motionArgs, bool isLastStrip)
        {
            var triggerBoard = PluginHelper.QueryPlugin<IPulseTrigger>(FilterAddonState.ValidWork);
            var dlpController = PluginHelper.QueryPlugin<IDlpController>(FilterAddonState.ValidWork);
            var ax = table.CoordExpose.X;
            var ay = table.CoordExpose.Y;

            var idealPsoCount = 0;
            IDictionary<IDlp, uint> dlpStartPsoCount = new Dictionary<IDlp, uint>();
            IDictionary<IDlp, int> dlpStartTotalCount = new Dictionary<IDlp, int>();

            var motionExposeArgs = motionArgs.Key;
            var stripInfos = motionArgs.Value;
            // The lambda fills idealPsoCount and dlpStartPsoCount through closure, so those values
            // are only valid after handle.WaitDone below has returned.
            var handle = ZennenexHandle.StartNew(() =>
            {
                // Repositioning to the scan start runs at maximum axis velocity; the scan move
                // later passes its own velocity.
                ax.SetMaxVelocity();
                ay.SetMaxVelocity();

                var startGoHandle = CoordinatePositionHelper.MoveExposure(table, motionExposeArgs.ScanStart, double.NaN);

                // The controller returns the velocity it actually applied, and that value, not the
                // requested one, sets the trigger spacing: first engine's GridSizeY times actual
                // velocity, e.g. 0.00002 × 100 = 0.002.
                var actualVelocity = dlpController.SetScanVelocity(motionExposeArgs.ScanVelocity);
                var idealPsoUnit = dlpController.Dlps.FirstOrDefault().GridSizeY * actualVelocity;
                // Whole number of trigger spacings that fit in TriggerLength, e.g. 300 / 0.7 =
                // 428.57 floors to 428; it is only used for comparison in the logs before and
                // after the scan.
                idealPsoCount = (int) Math.Floor(motionExposeArgs.TriggerLength / idealPsoUnit);
                dlpStartPsoCount = dlpController.Dlps.ToDictionary(d => d, d => d.GetPsoCount());

                //涉及到扫描起始位置的设置,实际计算过程会采取四舍五入，而导致扫描起点会进行偏移增减
                Dump(table.Name,
                    RX.GetString("ZENNENEX_STRIP_SCAN_START_PARAMETER"),
                    actualVelocity,
                    idealPsoUnit,
                    motionExposeArgs.ScanStart.DecimalPoint(5),
                    motionExposeArgs.ScanEnd.DecimalPoint(5),
                    motionExposeArgs.ScanVelocity,
                    idealPsoCount,
                    dlpStartPsoCount.Aggregate(string.Empty, (s, d) => s + $"{d.Key.Name}-{d.Key.ID}:current count={d.Value};"));

                // Engine total counts are read before the scan only in Regular run mode; in other
                // modes the dictionary stays empty.
                if (SystemConfiguration.Instance.RunMode == RunMode.Regular)
                {
                    dlpStartTotalCount = dlpController.Dlps.ToDictionary(d => d, d => d.GetTotalCount());
                }

                // Pulse width derived from the spacing and the requested velocity, e.g. 500 ×
                // 0.002 / 100 = 0.01; SetTrigger receives this value and twice this value as its
                // two width arguments.
                var pulseWidth = 500d * idealPsoUnit / motionExposeArgs.ScanVelocity;
                Info(table.Name, $"PEG触发相关设置--速度:{motionExposeArgs.ScanVelocity:F5}--脉宽:{pulseWidth:F5}--触发间距:{idealPsoUnit:F5}--软件起点:{motionExposeArgs.DataStart.DecimalPoint(5)}--软件终点:{motionExposeArgs.DataEnd.DecimalPoint(5)}");
                // The trigger range is DataStart to DataEnd rather than ScanStart to ScanEnd,
                // which also include the acceleration margins. The corrected pulse count it
                // returns is only logged.
                var pulseCount = table.CoordExpose.SetTrigger(AxisType.Y, pulseWidth, pulseWidth * 2, motionExposeArgs.DataStart, motionExposeArgs.DataEnd, idealPsoUnit, ExposureConfiguration.Instance.TriggerMode, (int)table.TableType);
                Info(table.Name, "触发模式:{0},修正后Pulse个数:{1}", ExposureConfiguration.Instance.TriggerMode.GetDescription(), pulseCount);
                // The background preparation is not done until the move to ScanStart has
                // completed.
                startGoHandle.WaitDone(-1, true);
            }, null);
            TraceBegin(table.Name, "strips", "等待条带切割...");

            try
            {
                // Every strip's cutting handle must finish within 30000 ms. On a timeout or any
                // other failure, the table's DLP controller cancel handle is cancelled, a warning
                // box blocks until dismissed, and the strip is reported as not printed.
                ZennenexHandle.WaitAll(stripInfos.Select(s => s.Handle), 30000, true);
            }
            catch (Exception ex)
            {
                var content = ex.Message;
                ZennenexContext.Get<CancelableHandle>(table.Name, "dlpControllerCancelHandler").Cancel();

                MessageBox.Show($"请优化资料或者联系相关人员协助\r\n{content}", "等待切割条带超时", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ZennenexContext.Get<CancelableHandle>(table.Name, "dlpControllerCancelHandler").Cancel();

                return false;
            }
            // The laser handle is optional: when none is stored for this table the
            // null-conditional call skips the wait.
            ZennenexContext.Get<ZennenexHandle>(table.Name, "openlaserbystrip")?.WaitDone(-1,true);

            TraceEnd(table.Name, "strips", $"条带{motionArgs.Key.StripIndex}切割完成,等待时间:");

            TraceBegin(table.Name, "SetCurrentStrip", "设置当前条带...");
            //设置当前曝光条带
            dlpController.SetCurrentStrip(motionArgs.Key.StripIndex);

            TraceEnd(table.Name, "SetCurrentStrip", $"设置当前条带{motionArgs.Key.StripIndex}完成,等待时间:");
            // Joining preparation only here ensures that, before triggering starts, the table
            // stands at ScanStart and the trigger is programmed.
            handle.WaitDone(-1, true);

            #region start
            TraceBegin(table.Name, $"ScanStrip{motionArgs.Key.StripIndex}", RX.GetString($"ZENNENEX_STRIP_SCAN_START", motionArgs.Key.StripIndex));

            // Trigger is started before the scan move and stopped in the finally block, so the
            // board is stopped even when the move times out or throws.
            triggerBoard.StartTrigger(table.CoordExpose.Y);
            // Ideal positions before and after the scan are read only for the log line below.
            var idealPosStart = table.CoordExpose.GetIdealPos();

            var scanHandle = CoordinatePositionHelper.MoveExposure(table,motionExposeArgs.ScanEnd, motionExposeArgs.ScanVelocity);
            
            try
            {
                // Timeout is travel time in ms plus 5000, e.g. 600 apart at velocity 100 gives 600
                // / 100 × 1000 + 5000 = 11000 ms.
                scanHandle.WaitDone((int)(motionExposeArgs.ScanStart.GetDistance(motionExposeArgs.ScanEnd) / motionExposeArgs.ScanVelocity * 1000 + 5000), true);
            }
            finally
            {
                triggerBoard.StopTrigger(table.CoordExpose.Y, "");
            }
            TraceEnd(table.Name, $"ScanStrip{motionArgs.Key.StripIndex}", RX.GetString($"ZENNENEX_STRIP_SCAN_FINISHED", motionArgs.Key.StripIndex));

            var idealPosEnd = table.CoordExpose.GetIdealPos();


            Info(table.Name, "条带扫描start_pos:{0},条带扫描end_pos:{1}", idealPosStart.DecimalPoint(5), idealPosEnd.DecimalPoint(5));

            // PSO counts after the scan are dumped with the count added per engine, end minus
            // start count, next to idealPsoCount for comparison.
            var dlpEndPsoCount = dlpController.Dlps.ToDictionary(dlp => dlp, dlp => dlp.GetPsoCount());
            Dump(table.Name, RX.GetString("ZENNENEX_STRIP_SCAN_END_PARAMETER"),
                idealPsoCount,
                dlpEndPsoCount.Aggregate(string.Empty, (s, d) => s + $"{d.Key.Name}-{d.Key.ID}:current count={d.Value},count added={(int)(d.Value - dlpStartPsoCount[d.Key])};"));

            var dlpCurrentTotalCount = dlpController.Dlps.ToDictionary(dlp => dlp, dlp => dlp.GetTotalCount());
            // The total-count dump is skipped when any engine reports -1 as its total count.
            if (dlpCurrentTotalCount.All(co => co.Value != -1))
            {
                Dump(table.Name, RX.GetString("ZENNENEX_STRIP_SCAN_END_TOTAL"),
                    idealPsoCount,
                    dlpCurrentTotalCount.Aggregate(string.Empty, (s, d) => s + $"{d.Key.Name}-{d.Key.ID}:current count={d.Value},count added={(d.Value - (int)dlpStartPsoCount[d.Key])};"));
            }
            #endregion
            return true;
        }

        /// <summary>
        /// Loads the current layer's polarity, indent frame and exposure parameters into the CAM
        /// loader taken from the table's loadCamHandle, then hands it the alignment transforms. Any
        /// exception raises alarm 7201 at Warn level, is logged and turns into false.
        /// </summary>
        public bool TransformCam(ITableConfiguration table)
        {
            try
            {
                var layer = JobProviderService.Instance.Layers[table.CurrentLayserSide];
                var alignmentResult = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");
                var loadCamHandle = ZennenexContext.Get<ZennenexHandle<ICamProvider>>(table.Name, "loadCamHandle");
                var loader = loadCamHandle.Result;
                var rects = alignmentResult.Where(ar => ar.Value.Matrix != null).Select(r => r.Key.Item2).ToArray();
                var matrix = alignmentResult.Where(ar => ar.Value.Matrix != null).Select(r => r.Value.Matrix).ToArray();
                loader.SetPolarity(layer.GraphPolarity);
                loader.SetFrame(layer.IndentValue);

                //曝光画幅=曝光宽度下镜头个数*单镜头分辨率(java)
                loader.SetExposeParams((float)PluginHelper.QueryPlugin<IDlpController>(FilterAddonState.ValidWork)
                    .Dlps.Average(it => it.GridSizeX) * 1000, 8);
                // Only alignments that produced a matrix are passed. Each keeps its (rect, rect)
                // key and gets its alignment matrix multiplied by the layer transform of the
                // current layer side.
                loader.Transform(alignmentResult.Where(ar => ar.Value.Matrix != null).ToDictionary(c => c.Key,
                    c => c.Value.Matrix *
                         JobProviderService.Instance.LayerTransform[table.CurrentLayserSide]));
                return true;
            }
            catch (Exception ex)
            {
                var error = RX.GetString("ZENNENEX_EXPOSURE_ERROR");
                RaiseAlarm(7201, error + ex.Message, AlarmLevel.Warn,
                    AlarmRelease.SoftReboot);
                Error(table.Name, error, ex);
                return false;
            }
        }

        /// <summary>
        /// Places the job's auxiliary text once per aligned region through the CAM loader. With no
        /// auxiliary text, or blank content, nothing is drawn and the method still returns true.
        /// Any exception raises alarm 7201 at Info level, is logged and turns into false.
        /// </summary>
        public bool AppendAuxiliaryText(ITableConfiguration table)
        {
            try
            {
                var loadCamHandle = ZennenexContext.Get<ZennenexHandle<ICamProvider>>(table.Name, "loadCamHandle");
                var loader = loadCamHandle.Result;

                var auxiliaryText = JobProviderService.Instance.AuxiliaryText[table.CurrentLayserSide];
                var layer = JobProviderService.Instance.Layers[table.CurrentLayserSide];
                var alignmentResult = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");
                var printed = JobProviderService.Instance.Layers[table.CurrentLayserSide].Printed;
                if (auxiliaryText != null && !string.IsNullOrWhiteSpace(auxiliaryText.Content))
                {
                    //PLC位置在PCB进PCB出，先写数据库，获取唯一ID作为板序
                    var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.ValidWork);
                    // Only when the PLC sits before and after exposure is a produce record
                    // inserted; a positive insert result makes the new record's ID the table's
                    // BoardIndex, otherwise the earlier BoardIndex stays and is used in the text.
                    if (plc != null && plc.PlcLocation == PlcLocation.BeforeAfterExposure)
                    {
                        var produceInfo = new EntityProduceInfo()
                        {
                            JobName = JobProviderService.Instance.CurrentJob.Name,
                            RecordInfo = "Empty Data"
                        };
                        var result = DBHelper.ExposureSystem.Insert(produceInfo);
                        if (result > 0)
                        {
                            table.BoardIndex = produceInfo.ID;
                        }
                    }

                    // The anchor starts in layer coordinates, goes through the layer transform and
                    // is then scaled by 1000, the same factor applied to the font size and to the
                    // alignment matrix entries below.
                    var p = new PointD(layer.AuxiliaryTextX, layer.AuxiliaryTextY);
                    p = JobProviderService.Instance.LayerTransform[table.CurrentLayserSide].Transform(p) * 1000;
                    // The text angle is advanced by the layer's geometry rotation, mirrored or
                    // not, and wrapped so that inputs up to 360 stay at most 360.
                    var r = (RotateFlipType)JobProviderService.Instance.Layers[table.CurrentLayserSide].GetGeoms().RotateType;
                    var aroundAngle = layer.AuxiliaryRotate;
                    // For 90: 300 becomes 390, which exceeds 360, so 30; 270 becomes exactly 360
                    // and is kept. For 270: 100 gives 10. For 180: 200 gives 20.
                    if (r == RotateFlipType.MirrorAndRotate90 || r == RotateFlipType.Rotate90)
                        aroundAngle = aroundAngle + 90 > 360 ? aroundAngle - 270 : aroundAngle + 90;
                    if (r == RotateFlipType.Rotate270 || r == RotateFlipType.MirrorAndRotate270)
                        aroundAngle = aroundAngle + 270 > 360 ? aroundAngle - 90 : aroundAngle + 270;
                    if (r == RotateFlipType.Rotate180 || r == RotateFlipType.MirrorAndRotate180)
                        aroundAngle = aroundAngle + 180 > 360 ? aroundAngle - 180 : aroundAngle + 180;
                    var fontSize = auxiliaryText.FontSize * 1000;
                    // Grouping by the first rectangle of the key places one text per such
                    // rectangle, taking the matrix of the first entry in each group.
                    var rectGroup = alignmentResult.Where(ar => ar.Value.Matrix != null).GroupBy(c => c.Key.Item1);
                    foreach (var ar in rectGroup)
                    {
                        var matrix = ar.First().Value.Matrix;
                        var scaleX = matrix.ScaleX;
                        var scaleY = matrix.ScaleY;
                        // In manual registration scale mode the job's configured scales replace
                        // the alignment scales that the content text reports.
                        if (JobProviderService.Instance.CurrentJob.RegistrationScaleMode == ScaleMode.Manual)
                        {
                            scaleX = JobProviderService.Instance.CurrentJob.RegistrationScaleX;
                            scaleY = JobProviderService.Instance.CurrentJob.RegistrationScaleY;
                        }
                        // Content is expanded with the scales, printed + 1 as the number of the
                        // board now being exposed, the current user's memo, one of three side
                        // labels picked by which marker the table name contains, and BoardIndex.
                        var content = AuxiliaryTextHelper.GetContentText(auxiliaryText.Content, scaleX, scaleY, printed + 1, LoginToken.CurrentToken.User.Memo,
                            table.Name.Contains("左") ? "左" : table.Name.Contains("右") ? "右" : "单", table.BoardIndex);

                        var fontName = auxiliaryText.FontName;
                        // The text region is measured with an identity matrix; only its X extent
                        // is used, as the width for the bottom-side mirror.
                        var rect = loader.GetAuxiliaryTextRegion(content, auxiliaryText.AuxiliaryType, p, fontSize, auxiliaryText.FontName, Matrix.CreateDefault());
                        //位图翻转后，辅助文本由左往右写方向假如是3mm宽，则需要向左偏移3mm
                        var rectWidth = rect.Max(c => c.X) - rect.Min(c => c.X);
                        var reverseMatrix = Matrix.CreateDefault();
                        // Bottom-side text is mirrored about the anchor and moved right by its
                        // width, so it keeps its span: with p.X = 10 and width 3, x maps to 23 −
                        // x, taking 10 to 13 and 13 to 10.
                        if (layer.LayerSide == LayerSide.Bottom)
                        {
                            reverseMatrix = reverseMatrix.Offset((p * -1).ToVector())
                                .Scale(-1, 1)
                                .Offset(new VectorD(p.X + rectWidth, p.Y));
                        }

                        // Entries 2 and 5 of the alignment matrix storage are multiplied by 1000
                        // and entries 6 and 7 divided by 1000, the same 1000 unit factor used for
                        // the anchor and font size.
                        var dataArray = matrix.Storage;
                        dataArray[2] = dataArray[2] * 1000;
                        dataArray[5] = dataArray[5] * 1000;
                        dataArray[6] = dataArray[6] / 1000;
                        dataArray[7] = dataArray[7] / 1000;
                        var scaleMatrix = new Matrix(dataArray);
                        // Rotation by the adjusted angle in radians (angle / 180 × π) about the
                        // anchor, combined with the mirror matrix, is then combined with the
                        // scaled alignment matrix; this final matrix goes to the loader with the
                        // text.
                        var acscaleMatrix = Matrix.CreateDefault().Rotate((aroundAngle / 180) * Math.PI, p) * reverseMatrix;
                        acscaleMatrix = scaleMatrix * acscaleMatrix;
                        loader.SetAuxiliaryText(content, auxiliaryText.AuxiliaryType, (int)auxiliaryText.Polarity, p, fontSize, fontName, acscaleMatrix);
                    }

                }
                return true;
            }
            catch (Exception ex)
            {
                var error = RX.GetString("ZENNENEX_EXPOSURE_ERROR");
                RaiseAlarm(7201, error + ex.Message, AlarmLevel.Info,
                    AlarmRelease.SoftReboot);
                Error(table.Name, error, ex);
                return false;
            }
        }

        /// <summary>
        /// Builds one MotionExposureArgs per strip, each mapped to the raster rectangles every
        /// engine covers in that strip. Engine positions are computed in the background while the
        /// raster region is built. The strip count follows from the engine width minus the shared
        /// triangle overlap. Each strip then gets scan and data ranges in the current direction.
        /// Everything is finally shifted by the platform's LOL.
        /// </summary>
        public IDictionary<MotionExposureArgs, IReadOnlyList<StripInfo>> CalculateStripArgs(ITableConfiguration platform)
        {
            TraceBegin(platform.Name, "CalculateStripArgs", RX.GetString("ZENNENEX_CALCULATE_STRIP_ARGS_START"));
            var lol = platform.LocatorLocation;
            Info(platform.Name, "LOL={0:F3}", lol);

            // Engine offsets are calculated on a separate handle; the Result read below waits for
            // it, and an exception thrown there surfaces at that point.
            var dlpPositionsHandle = ZennenexHandle.StartNew(() => CalculateDlpPositions(platform), "CalculateStripArgs");

            var dlpController = PluginHelper.QueryPlugin<IDlpController>(FilterAddonState.ValidWork);
            var dlps = dlpController.Dlps.ToList();
            var dlpCount = dlps.Count;
            var firstDlp = dlps.FirstOrDefault();
            // Overlap between neighbouring strips is the average triangle width over all engines,
            // and each strip advances by the first engine's box width minus that overlap, e.g. 10
            // − 0.5 = 9.5.
            var triangle = dlps.Average(d => d.TriangleFaculaBoundingBoxWidth);

            var dlpWidth = firstDlp.FaculaBoundingBoxSize.Width;
            var stripStep = dlpWidth - triangle;

            var rasterRegion = RasterRegion(platform.Name, triangle);
            var dlpPositions = dlpPositionsHandle.Result;
            var top = dlpPositions.Values.Min(v => v.Y);
            var bottom = dlpPositions.Values.Max(v => v.Y);
            // The raster region is widened vertically by the spread of engine Y offsets: offsets
            // from −2 to 3 move its location by −2 and add 5 to its height.
            rasterRegion.Location = rasterRegion.Location.Offset(0, top);
            rasterRegion.Height += -top + bottom;

            var distanceToNextDlp = new Dictionary<IDlp, double>();
            var stripCount = 1;
            if (dlpCount == 1)
            {
                // With one engine, the whole raster width is tiled by strips that overlap by the
                // triangle width. For example, a 100 width, triangle 0.5 and stripStep = 9.5
                // give ceil(99.5 / 9.5) = 11.
                stripCount = (int)Math.Ceiling((rasterRegion.Size.Width - triangle) / stripStep);
            }
            else
            {
                distanceToNextDlp.Clear();
                IDlp prev = null;
                // Gaps are measured from each engine to the one after it in the order the
                // positions dictionary yields them, which CalculateDlpPositions builds sorted by
                // X. The last engine gets no entry, e.g. X of 0, 40 and 81 give gaps 40 and 41,
                // averaging 40.5.
                foreach (var current in dlpPositions)
                {
                    if (prev != null)
                    {
                        var dis = current.Value.X - dlpPositions[prev].X;
                        distanceToNextDlp[prev] = dis;
                    }

                    prev = current.Key;
                }

                var distance = distanceToNextDlp.Average(d => d.Value);
                Dump(platform.Name, RX.GetString("ZENNENEX_DLP_POSITION_DISTANCE_INFO"), distance,
                    distanceToNextDlp.Aggregate(string.Empty,
                        (s, d) => s + $"[{d.Key.Name}-{d.Key.ID}:{d.Value:F5}]"));
                // With several engines, strips per engine is the average gap to the next engine
                // divided by the usable width stripStep, rounded up. For example, a 40 gap and
                // stripStep = 9.5 give 5 strips. Each engine only has to fill the gap to its
                // neighbour.
                stripCount = (int)Math.Ceiling(distance / stripStep);
            }
            Info(platform.Name, RX.GetString("ZENNENEX_EXPOSURE_CALSTRIP"), stripCount, firstDlp.LensRatioX, firstDlp.LensRatioY, firstDlp.FaculaBoundingBoxSize.DecimalPoint(5));

            CalculateVelocityAndPower(platform, JobProviderService.Instance.CurrentJob.ResistDosage, out double velocity, out double laserPower);
            double acceleration = platform.CoordExpose.Y.Acceleration;
            // The acceleration margin before and after each data range equals velocity² /
            // acceleration, at least 1, e.g. 200² / 10000 = 4, while 50² / 10000 = 0.25 becomes 1.
            var offsetAcDistance = Math.Max(1, velocity * velocity / acceleration / 2 * 2);

            var startOffset = 0d;


            // The manual reverse compensation for this velocity is divided by 1000 and shifts
            // where the data range starts along the scan.
            if (platform.EnableManualReverseCompensate)
            {
                var offset = platform.GetReverseOffset(velocity) / 1000;
                startOffset += offset;
                Info(platform.Name, RX.GetString("ZENNENEX_EXPOSURE_SERVICE_MANUAL_REVERSE_COMPENSATE", offset));

            }

            var scanDir = ExposureConfiguration.Instance.InitialDirection;

            Dump(platform.Name, RX.GetString("ZENNENEX_STRIP_POSITION_INFO"),
                velocity,
                startOffset,
                acceleration,
                offsetAcDistance,
                scanDir.GetDescription());
            var argsDictionary = new Dictionary<MotionExposureArgs, IReadOnlyList<StripInfo>>();
            // Running sum of each engine's independent X and Y offsets from earlier strips, keyed
            // by engine ID; it starts at zero.
            var beforeStripOffset = dlpPositions.ToDictionary(c => c.Key.ID, c => VectorD.Empty);
            for (var stripIndex = 0; stripIndex < stripCount; stripIndex++)
            {
                // In Independent mode the per-engine offsets for this strip are divided by 1000
                // and limited to known engine IDs; the lookups below need an entry for every
                // engine's ID. Other modes use zero per-engine offsets.
                var stripOffset = platform.StripOffsetType == StripOffsetType.Independent
                    ? platform.GetIndependentStripOffset(stripIndex)
                        .Where(c => dlpPositions.Select(s => s.Key.ID).Contains(c.Key)).ToDictionary(c => c.Key, c => c.Value / 1000)
                    : dlpPositions.ToDictionary(c => c.Key.ID, c => VectorD.Empty);

                // Left edge of this strip for the base engine, at the bottom of the raster region,
                // e.g. strip 3 with stripStep 9.5 starts 28.5 right of the region's left edge.
                var exposuredWidth = stripStep * stripIndex;
                var dlp0StripLocation = new PointD(rasterRegion.Left + exposuredWidth, rasterRegion.Bottom);
                // This Select is lazy: its lambda reads stripIndex, stripOffset and
                // beforeStripOffset when the sequence is enumerated, not here.
                var stripInfos = dlpPositions
                    .Select(dp =>
                    {
                        var stripInfo = new StripInfo(dp.Key, stripIndex) { ScanDirection = scanDir };

                        var actualStripSize = new SizeD(dlpWidth, rasterRegion.Height);
                        // Each engine's rectangle starts at the base-engine location plus that
                        // engine's calibrated offset plus the accumulated X offset of earlier
                        // strips.
                        var location = dlp0StripLocation + dp.Value + new VectorD(beforeStripOffset[dp.Key.ID].X, 0);
                        //如果不是最后一个条带时
                        if (stripIndex < stripCount - 1)
                        {
                            // For every strip but the last, the independent X offset widens the
                            // strip and the Y offset moves it along the scan.
                            actualStripSize.Width = actualStripSize.Width + stripOffset[dp.Key.ID].X;
                            location += new VectorD(0, stripOffset[dp.Key.ID].Y);
                            Dump(platform.Name, RX.GetString("ZENNENEX_STRIP_INFO"), stripIndex, dp.Key.Name, dp.Key.ID, actualStripSize.Width, stripOffset[dp.Key.ID].X, stripOffset[dp.Key.ID].Y);
                        }
                        else if (distanceToNextDlp.ContainsKey(dp.Key))
                        {
                            // On the last strip an engine with a right neighbour only fills what
                            // remains of the gap, plus the overlap: gap 40, five strips of 9.5 so
                            // exposuredWidth 38, no accumulated offset, remain 2, width 2.5.
                            var gap = distanceToNextDlp[dp.Key];
                            var remain = gap - exposuredWidth - beforeStripOffset[dp.Key.ID].X;
                            actualStripSize.Width = remain + triangle;
                            Dump(platform.Name, RX.GetString("ZENNENEX_LAST_STRIP_INFO"), stripIndex, dp.Key.Name, dp.Key.ID, gap, exposuredWidth, beforeStripOffset[dp.Key.ID].X, remain, actualStripSize.Width);
                        }
                        else
                        {
                            // The right-most engine, and the only engine in the single-engine
                            // case, keeps the full box width on the last strip.
                            Dump(platform.Name, RX.GetString("ZENNENEX_LAST_STRIP_LAST_DLP_INFO"), stripIndex, dp.Key.Name, dp.Key.ID, actualStripSize.Width);
                        }
                        stripInfo.RasteRect = new RectD(location, actualStripSize);
                        return stripInfo;
                    });

                var motionExposeArgs = new MotionExposureArgs(stripIndex, scanDir, velocity, laserPower);
                // Half the box size moves the data range so the engine's centre, not its edge,
                // travels along the strip.
                var halfHeight = firstDlp.FaculaBoundingBoxSize.Height / 2d;
                var halfWidth = firstDlp.FaculaBoundingBoxSize.Width / 2d;

                // In modes other than Independent a single offset for the whole strip is used,
                // divided by 1000.
                var stripoffset = platform.StripOffsetType == StripOffsetType.Independent
                    ? VectorD.Empty
                    : platform.GetStripOffset(stripIndex) / 1000;
                // Forward runs upward. With bottom B, region height 100, box height 10, no offsets
                // and margin 4: DataStart at B + 5, DataEnd at B + 95, ScanStart at B + 1, ScanEnd
                // at B + 99.
                if (scanDir == ScanDirection.Forward)
                {
                    var startLine = dlp0StripLocation.Offset(halfWidth, halfHeight - startOffset) + stripoffset;
                    var scanStart = startLine.Offset(0, -offsetAcDistance);
                    var scanEndY = startLine.Offset(0, rasterRegion.Height - halfHeight * 2);
                    var scanEnd = scanEndY.Offset(0, offsetAcDistance);

                    motionExposeArgs.ScanStart = scanStart;
                    motionExposeArgs.ScanEnd = scanEnd;
                    motionExposeArgs.DataStart = startLine;
                    motionExposeArgs.DataEnd = scanEndY;


                }
                else
                {
                    // Reverse mirrors forward: the data range starts near the top, at bottom +
                    // height − halfHeight + startOffset, and both ranges run downward with the
                    // same margins.
                    var startLine = dlp0StripLocation.Offset(halfWidth, rasterRegion.Height - halfHeight + startOffset) + stripoffset;
                    var scanStart = startLine.Offset(0, offsetAcDistance);
                    var scanEndY = startLine.Offset(0, -rasterRegion.Height + halfHeight * 2);
                    var scanEnd = scanEndY.Offset(0, -offsetAcDistance);
                    motionExposeArgs.ScanStart = scanStart;
                    motionExposeArgs.ScanEnd = scanEnd;
                    motionExposeArgs.DataStart = startLine;
                    motionExposeArgs.DataEnd = scanEndY;
                }
                Info(platform.Name, "条带:{0},扫描方向:{1},启用条带偏移补偿类型:{2},条带运动补偿:[{3:F5},{4:F5}] mm",
                    stripIndex,
                     scanDir.GetDescription(),
                    platform.StripOffsetType.GetDescription(),
                    stripoffset.X,
                    stripoffset.Y);


                // ToList runs the lazy Select here, before beforeStripOffset is updated below, so
                // this strip uses only offsets from earlier strips; enumerating it later would
                // read later values.
                argsDictionary[motionExposeArgs] = stripInfos.ToList().AsReadOnly();

                // With two-way exposure the direction flips after every strip; otherwise all
                // strips share the initial direction.
                scanDir = ExposureConfiguration.Instance.TwoWayEnable ? scanDir.Reverse() : scanDir;

                //拼版下一个光幅条带开始切割需要之前条带累计偏差值
                if (platform.StripOffsetType == StripOffsetType.Independent)
                {
                    // Adds this strip's independent offsets to the running sums used by the next
                    // strip's locations and last-strip widths.
                    stripOffset.ForAll(c =>
                    {
                        beforeStripOffset[c.Key] += c.Value;
                    });
                }
            }
            foreach (var ms in argsDictionary)
            {
                Dump(platform.Name, RX.GetString("ZENNENEX_STRIP_INFO_BASE_PCB"), $"STRIP:{ms.Key.StripIndex}-{ms.Key}");
                foreach (var s in ms.Value)
                {
                    Dump(platform.Name, "DLP-{0}:DIR:{1},RASTE:{2}", s.DLP.ID, s.ScanDirection.GetDescription(), s.RasteRect);
                }
            }
            // All motion arguments and raster rectangles are shifted by the LOL vector in
            // parallel, after the dumps above, which therefore show positions before this shift.
            argsDictionary.LongParallelForEach(ms =>
            {
                ms.Key.Offset(lol.ToVector());
                ms.Value.LongParallelForEach(s => s.Offset(lol.ToVector()));
            });
            TraceEnd(platform.Name, "CalculateStripArgs", RX.GetString("ZENNENEX_CALCULATE_STRIP_ARGS_FINISHED"));
            return argsDictionary;
        }

        /// <summary>
        /// Starts from the job's PCB region, or in multi-panel formats from the bounding box of all
        /// local regions. It widens the region by the triangle width on each side in X and by the
        /// average engine box height plus 2 on each side in Y, e.g. 500 × 600 with triangle 0.5 and
        /// blank 12 becomes 501 × 624, moved by (−0.5, −12).
        /// </summary>
        private RectD RasterRegion(string platformName, double triangle)
        {
            double dlpBlankHeight = PluginHelper.QueryPlugins<IDlpController>(FilterAddonState.ValidWork).SelectMany(c => c.Dlps).Average(d => d.FaculaBoundingBoxSize.Height + 2);
            Info(platformName, "DLP Blank Height(H+2mm):{0} mm", dlpBlankHeight);
            var region = JobProviderService.Instance.PcbRegion.Copy();
            if (JobProviderService.Instance.CurrentJob.FormatRows > 1 || JobProviderService.Instance.CurrentJob.FormatCols > 1)
            {
                var minX = JobProviderService.Instance.LocalRegions.Min(c => c.Item1.BottomLeft.X);
                var minY = JobProviderService.Instance.LocalRegions.Min(c => c.Item1.Bottom);
                var maxX = JobProviderService.Instance.LocalRegions.Max(c => c.Item1.TopRight.X);
                var maxY = JobProviderService.Instance.LocalRegions.Max(c => c.Item1.Top);
                region = new RectD(new PointD(minX, minY), new SizeD(maxX - minX, maxY - minY));
            }
            Dump(platformName, "PCB Region:{0}", region);

            region.Location = region.Location.Offset(-triangle, -dlpBlankHeight);
            region.Width = region.Size.Width + triangle * 2;
            region.Height = region.Size.Height + dlpBlankHeight * 2;
            return region;
        }

        /// <summary>
        /// Gives each engine its offset from the base engine, taken from calibration results for
        /// this coordinate system plus optional manual compensation. Every engine starts at a zero
        /// offset. Engines without a calibration result stay at zero. Exactly one engine may be
        /// left at zero.
        /// </summary>
        private IDictionary<IDlp, VectorD> CalculateDlpPositions(ITableConfiguration platform)
        {
            TraceBegin(platform.Name, "CalculateDlpPositions", RX.GetString("ZENNENEX_CALCULATE_DLP_POSITION_START"));
            var dlps = PluginHelper.QueryPlugin<IDlpController>(FilterAddonState.ValidWork).Dlps;

            var argsDictionary = dlps.ToDictionary(d => d, d => VectorD.Empty);

            var offsetsResults = CalibrationResultHelper.GetResults<DMDCenterOffsetToDMD0CenterCalibrationResult>((r) => r.CoordName == platform.CoordExpose.Name, true);

            // Without any calibration result an alarm is raised and all offsets stay zero, so with
            // more than one engine the base check below throws.
            if (offsetsResults.Count() == 0)
            {
                var error = RX.GetString("ZENNENEX_SERVICE_NO_VALID_DLP_OFFSET_CALIBRATION_RESULT_IN_SYSTEM");
                RaiseAlarm(7203, error, AlarmLevel.Warn,
                    AlarmRelease.SoftReboot);
                Warn(platform.Name, error);
            }
            else
            {
                // Offsets are rounded to 5 decimals on the result objects themselves before they
                // are logged and applied.
                offsetsResults.ForAll(c => c.OffsetsToDmd0 = new VectorD(Math.Round(c.OffsetsToDmd0.X,5), Math.Round(c.OffsetsToDmd0.Y,5)));
                var info = offsetsResults.Aggregate(RX.GetString("ZENNENEX_DLP_POSITION_LOCATION_CALIBRATION_INFO"),
                    (s, r) => s + $"{r}" + ";").TrimEnd(';');
                Dump(platform.Name, info);
            }


            foreach (var key in argsDictionary.Keys.ToList())
            {
                var r = offsetsResults.FirstOrDefault(c => c.DlpId == key.ID);
                if (r == null)
                {
                    continue;
                }

                argsDictionary[key] =
                    r.OffsetsToDmd0;
            }

            Dump(platform.Name, argsDictionary.Aggregate(RX.GetString("ZENNENEX_DLP_POSITION_LOCATION_INFO"),
                (s, r) => s + $"dlp={r.Key.Name},id={r.Key.ID},Offset={r.Value};").TrimEnd(';'));
            // The base engine is the one whose offset is exactly empty. None only logs a warning;
            // more than one raises alarm 7203 and throws, e.g. three engines with no calibration
            // give 3 empty offsets.
            if (argsDictionary.Count(p => p.Value.IsEmpty) == 0)
            {
                Warn(platform.Name, RX.GetString($"ZENNENEX_DLP_NO_BASE_DLP_FIND"));
            }
            else if (argsDictionary.Count(p => p.Value.IsEmpty) > 1)
            {
                var error = RX.GetString("ZENNENEX_DLP_BASE_DLP_COUNT_ERROR", argsDictionary.Count(p => p.Value.IsEmpty));
                RaiseAlarm(7203, error, AlarmLevel.Warn, AlarmRelease.SoftReboot);
                Error(platform.Name, error);
                throw new ExposureServiceException(7203, error);
            }
            // Manual compensation is added after the base check, divided by 1000, so it can move
            // the base engine off zero.
            if (platform.EnableManualOffsetCompensate)
            {
                foreach (var dlp in dlps)
                {
                    var v = platform.GetDlpOffset(dlp.ID) / 1000;
                    argsDictionary[dlp] = argsDictionary[dlp] + v;
                    Info(platform.Name,
                        RX.GetString("ZENNENEX_EXPOSURE_SERVICE_DLP_OFFSET_MANUAL_COMPENSATE", dlp.ID, v));
                }
            }

            Dump(platform.Name, argsDictionary.Aggregate(RX.GetString("ZENNENEX_DLP_POSITION_LOCATION_APPLY_CONFIGURATION_INFO"),
                (s, r) => s + $"dlp={r.Key.Name},id={r.Key.ID},Offset={r.Value.DecimalPoint(5)};").TrimEnd(';'));
            // Sorted by X, which the gap calculation in CalculateStripArgs depends on.
            return argsDictionary.OrderBy(d => d.Value.X).ToDictionary(d => d.Key, d => d.Value);
        }


        /// <summary>
        /// 计算条带移动速度和曝光能量的问题
        /// </summary>
        /// <param name="platform"></param>
        /// <param name="dosage"></param>
        /// <param name="velocity"></param>
        /// <param name="laserPower"></param>
        private void CalculateVelocityAndPower(ITableConfiguration platform, double dosage, out double velocity, out double laserPower)
        {
            Info(platform.Name, "Exposure Dosage Mode:{0}", ExposureConfiguration.Instance.DosageMode);
            // Without dosage mode the configured velocity and power are used unchanged.
            if (!ExposureConfiguration.Instance.DosageMode)
            {
                velocity = ExposureConfiguration.Instance.ScanVelocity;
                laserPower = ExposureConfiguration.Instance.ScanPower;
            }
            else
            {
                // Dosage mode starts at the maximum valid power and maximum scan velocity and
                // slows down if that power cannot reach the job dosage.
                var maxPower = GetMaxValidPower();                          
                velocity = ExposureConfiguration.Instance.MaxScanVelocity;
                var dlp = PluginHelper.QueryPlugin<IDlpController>(FilterAddonState.ValidWork).Dlps.FirstOrDefault();
                var rows = dlp.Rows;
                var columns = dlp.FramePixelWith;
                var pixelSize = dlp.PixelSize;
                // Image area from rows × columns of pixels scaled by the lens ratios, then divided
                // by 100; maxPower × 1000 over this area gives the power density.
                double imageArea =  rows * pixelSize * dlp.LensRatioY *  columns * pixelSize * dlp.LensRatioX/100;
                var maxPowerReallyPerSqrCm = maxPower * 1000 / imageArea;
                var N = dlp.N;
                //扫描路线方向有效像素比获取
                double d = pixelSize * rows * dlp.LensRatioY * Math.Sqrt(N * N + 1) / N;
                var maxPowerOnEffectiveSqrMM = maxPowerReallyPerSqrCm * d;
                // Velocity is the lower of the speed at which full power just gives the job dosage
                // and the maximum velocity, e.g. 6000 / 20 = 300 capped to 200.
                velocity = Math.Min(maxPowerOnEffectiveSqrMM / dosage, velocity);
                var maxDosageCanReach = maxPowerOnEffectiveSqrMM / velocity;
                // Velocities below 3 are rejected with an exception carrying velocity, job dosage
                // and the reachable dosage.
                if (velocity < 3)
                    throw new ExposureWorkflowException(0,
                        $"velocity:{velocity},job dosage:{dosage},current dosage:{maxDosageCanReach} calculate error,");
                // Power is scaled to the dosage share: when velocity was capped, reachable 6000 /
                // 200 = 30 against dosage 20 gives two thirds of maxPower; when not capped,
                // reachable equals dosage and maxPower is used.
                laserPower = maxPower * dosage / maxDosageCanReach;

                Info(platform.Name,
                    "job dosage:{0} mj^2,current dosage:{1} mj^2 at max velocity,velocity:{2} mm/s,laser power:{3} W",
                    dosage, maxDosageCanReach, velocity, laserPower);
            }
        }




        /// <summary>
        /// 根据干膜最小能量的要求，固定速度值，计算获取合适的功率值
        /// 见文档：曝光能量计算及单个通道发光波长最大功率值的设定
        /// </summary>
        /// <returns></returns>
        private double GetMaxValidPower()
        {
            
            // The configured laser maximum is the result unless LED controllers are present, in
            // which case it is split over channels by the resist proportion and reduced when a
            // channel limit is exceeded.
            var power = ExposureConfiguration.Instance.LaserMaxPwer;
            if (PluginHelper.QueryPlugins<ILedController>(FilterAddonState.ValidWork).Count() > 0)
            {
                var maxPowerPerChannel = ExposureConfiguration.Instance.ChannelMinPower;
                // The per-channel limit setting must be present; an empty value throws.
                if (maxPowerPerChannel == string.Empty)
                {
                    throw new Exception("获取混波LED通道最小功率异常:控制器未配置或未完全创建3个通道LED");
                }
                var resistProportion = JobProviderService.Instance.CurrentJob.ResistProportion;
                // ResistProportion is a colon-separated list of numbers, one per channel; a
                // non-numeric part makes double.Parse throw, and a sum of zero or less throws.
                var portion = resistProportion.Split(':').Select(c => double.Parse(c));
                if (portion.Sum() <= 0)
                {
                    throw new Exception("该料号干膜的混波比例项和为零或为负");
                }
                var portionListRatio = portion.Select(c => c / portion.Sum()).ToList();
                var portionListMaxLedPower = maxPowerPerChannel.Split(',').Select(c => double.Parse(c)).ToList();
                // Each channel's share of the total power, e.g. 30 with 1:1:1 gives 10, 10, 10; a
                // change is needed only if some share exceeds its comma-separated limit.
                var temPower = portionListRatio.Select(r => power * r).ToList();
                var change = false;
                for (var index = 0; index < temPower.Count; index++)
                {
                    if (temPower[index] > portionListMaxLedPower[index])
                    {
                        change = true;
                        break;
                    }
                }
                if (change)
                {
                    double minChanProPower = 0;
                    var newTemPower=new List<double>();
                    switch (ExposureConfiguration.Instance.EnergyDistributeMode)
                    {
                        // Force keeps the proportion: each channel's capped share over its ratio
                        // is the total it allows, and the smallest total is split again. Limits 8,
                        // 12, 12 give totals 24, 30, 30, so 8, 8, 8.
                        case EnergyDistributeMode.Force:
                            var totalPowerNew = new List<double>();
                            for (var i = 0; i < temPower.Count; i++)
                            {
                                if (temPower[i] > portionListMaxLedPower[i])
                                    minChanProPower = portionListMaxLedPower[i];
                                else
                                    minChanProPower = temPower[i];
                                // Channels with a zero capped share are skipped, which avoids
                                // dividing by a zero ratio.
                                if (minChanProPower != 0)
                                {
                                    totalPowerNew.Add(minChanProPower / portionListRatio[i]);
                                }
                                
                            }
                            newTemPower = portionListRatio.Select(r => totalPowerNew.Min() * r).ToList();
                            break;
                        // Ratio caps each channel independently without rebalancing: limits 8, 12,
                        // 12 on shares 10, 10, 10 give 8, 10, 10.
                        case EnergyDistributeMode.Ratio:
                            for (var i = 0; i < temPower.Count; i++)
                            {
                                if (temPower[i] > portionListMaxLedPower[i])
                                    minChanProPower = portionListMaxLedPower[i];
                                else minChanProPower = temPower[i];
                                newTemPower.Add(minChanProPower);
                            }
                            break;
                        default:
                            break;
                    }

                    // The returned power is the sum of the per-channel values: 24 for Force and 28
                    // for Ratio in the examples above.
                    power = newTemPower.Sum();
                }
            }
            return power;
        }
    }
}
