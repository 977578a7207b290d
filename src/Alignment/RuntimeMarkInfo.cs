/*
 * Holds the runtime state of one alignment mark (its ideal world position, the axis position where
 * its image was grabbed, the captured image) and turns vision results into positions in exposure
 * coordinates. GetMarks and GetMarkBledSup run the circle extractors on CurrentImage, map each
 * pixel center through the camera-stage angle calibration into an axis offset added to
 * GrapAligmentPos, then convert that into exposure coordinates. Before those calls, Coordinate,
 * CurrentImage and GrapAligmentPos must be set and ResetHandle called, because each signals Handle
 * in a finally block. After GetMarks, BindingUpdate pushes the result to bound marks, whose
 * UpdateInfo copies it and signals their own Handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Entities;
using Zennenex.Entities.Enums;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Camera;
using Zennenex.Kernal.Core;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Mark;
using Zennenex.Kernal.Thread;
using Zennenex.Kernal.Utity;
using Zennenex.MachineVision.Extrator;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Job;
using Zennenex.CalibrationLib;
using Zennenex.CalibrationLib.MVService;
using Zennenex.CalibrationLib.AlignmentToExposureCalibration;
using Zennenex.CalibrationLib.CameraStageAngleCalibration;
using Zennenex.CalibrationLib.DMDCenterLocationCalibration;
using Zennenex.CalibrationLib.TopCameraLocationCalibration;
using Zennenex.CalibrationLib.FlyPhotoOffsetCalibration;
using Zennenex.MachineVision.Extrator.Circle;
using Zennenex.MachineVision.Extrator.SunCircle;

namespace Zennenex.Services.Alignment
{
    /// <summary>
    /// 运行时的靶点信息
    /// </summary>
    public class RuntimeMarkInfo
    {
        /// <summary>
        /// Axis position at which the mark image was grabbed; detected pixel offsets are added to
        /// it in GetMarks and GetMarkBledSup, and UpdateInfo copies it from the notifying mark.
        /// </summary>
        public PointD GrapAligmentPos = new PointD();
        public PointD BledRealCompen = new PointD();
        public string ErrMessage = string.Empty;

        /// <summary>
        /// Raised by GetMarks in each branch and by NoticeBindMark; BindingMark subscribes other
        /// marks' UpdateInfo, so they receive this mark as the argument.
        /// </summary>
        public event Action<RuntimeMarkInfo> BindingUpdate;

        /// <summary>
        /// RealWorldPosition_before starts as an empty list so GetMarks can append without a null
        /// check; RealWorldPosition stays null until something assigns it, which ToString
        /// tolerates.
        /// </summary>
        public RuntimeMarkInfo(EntityMarkInfo mark, PointD idealPos, LightingType lighting)
        {
            Lighting = lighting;
            MarkInfo = mark;
            IdealWorldPosition = idealPos;
            RealWorldPosition_before = new List<PointD>();
        }

        public LightingType Lighting { get;}
        public int PcbRegion { get; set; }
        public int PortionRegion { get; set; }
        public EntityMarkInfo MarkInfo { get; private set; }

        public PointD GetCamPosition()
        {
            return new PointD(MarkInfo.CenterX,MarkInfo.CenterY);
        }

        /// <summary>
        /// 理想位置,世界坐标
        /// </summary>
        public PointD IdealWorldPosition { get; private set; }
        /// <summary>
        /// Exposure-coordinate positions, one per detected mark. GetMarks appends without clearing,
        /// so entries collect across calls; only the zero-detection branch of GetMarks and
        /// UpdateInfo replace the list.
        /// </summary>
        public List<PointD> RealWorldPosition_before { get; set; }

        /// <summary>
        /// Read by GetAligmentPos as the input position and by ToString; it must be assigned before
        /// GetAligmentPos, which dereferences it.
        /// </summary>
        public PointD RealWorldPosition { get; set; }

        /// <summary>
        /// Written by GetMarks with the axis position of the last detected mark, or with
        /// GrapAligmentPos when nothing was detected; the zero-detection early return leaves it
        /// unchanged.
        /// </summary>
        public PointD AlignmentPosition { get; set; }

        /// <summary>
        /// Nearly every method dereferences this, so it must be assigned before grabbing, detection
        /// or SetAligmentPos().
        /// </summary>
        public ICoordinate Coordinate { get; internal set; }

        /// <summary>
        /// 靶点是否匹配成功
        /// </summary>
        public bool Matched { get; private set; }

        /// <summary>
        /// 在当前对位模式下，靶点数量是否符合
        /// </summary>
        public bool NumberCorresponded { get; private set; }

        public CameraImageData CurrentImage { get; private set; }

        public void SetCurrentImage(CameraImageData image)
        {
            CurrentImage = image;
        }
        /// <summary>
        /// Takes the grab position straight from the coordinate's ideal position.
        /// </summary>
        public  void SetAligmentPos()
        {
            GrapAligmentPos = Coordinate.GetIdealPos();
        }
        public void SetAligmentPos(PointD point)
        {
            GrapAligmentPos = point;
        }

        /// <summary>
        /// Each call adds another subscription, so binding the same mark twice makes its UpdateInfo
        /// run twice per notification.
        /// </summary>
        public void BindingMark(RuntimeMarkInfo observeMark)
        {
            BindingUpdate += observeMark.UpdateInfo;
        }

        public void NoticeBindMark()
        {
            BindingUpdate?.Invoke(this);
        }

        /// <summary>
        /// Returns the DMD0 offset for the coordinate's down camera minus the top-to-bottom camera
        /// offset for this coordinate; both calibration results are required and a missing one
        /// throws with a message naming what is uncalibrated.
        /// </summary>
        private VectorD DMD02TopCamer(ICoordinate coordinate)
        {
            var r01 = CalibrationResultHelper.GetResult<DMDCenterLocationCalibrationResult>(p => p.DlpId == 0 && p.BotCameraName == coordinate.DownCamera.Name);
            if (null == r01)
            {
                throw new Exception("DMD0 位置关系未标定");
            }
            var offSet = r01.Offset;
            var r2 = CalibrationResultHelper.GetResult<TopCameraLocationCalibrationResult>(p => p.CoordName == coordinate.Name && p.TopCameraName == coordinate.TopCamera.Name && p.BotCameraName == coordinate.DownCamera.Name);
            if (null == r2)
            {
                throw new Exception($"{coordinate.TopCamera.Name} to {coordinate.DownCamera.Name}位置关系未标定");
            }
            var offset2 = r2.TopCamToBotCCD;
            return offSet - offset2;
        }

        /// <summary>
        /// Only works in 曝光对位 mode; any other mode returns false with a zero point. A 上料台 table
        /// uses the left alignment coordinate, any other table type the right. A missing
        /// AlignmentToExposure result returns false, but a missing DMD calibration throws from
        /// DMD02TopCamer before that check.
        /// </summary>
        public bool GetAligmentPos(out PointD aligmentPos)
        {
            aligmentPos = new PointD();
            if (SystemConfiguration.Instance.Calibmode==CalibMode.曝光对位)
            {
                var plat = TableManager.Instance.Tables.FirstOrDefault(p => p.Name == Coordinate.PlatformName);
                var locatorOrigin = plat.LocatorOriginalLocation;
                VectorD offset2;
                AlignmentToExposureCalibrationResult r1;
                Matrix matrix = Matrix.CreateDefault();
                if (plat.TableType == TableType.上料台)
                {
                    r1 = CalibrationResultHelper.GetResult<AlignmentToExposureCalibrationResult>(p => p.CoordName == plat.CoordAlgnmentLeft.Name);
                    offset2 = DMD02TopCamer(plat.CoordAlgnmentLeft);
                }
                else
                {
                    r1 = CalibrationResultHelper.GetResult<AlignmentToExposureCalibrationResult>(p => p.CoordName == plat.CoordAlgnmentRight.Name);
                    offset2 = DMD02TopCamer(plat.CoordAlgnmentRight);
                }
                if (null != r1)
                {
                    matrix = r1.Matrix;
                }
                else
                {
                    return false;
                }
                var dmd0ToTopCamBaseLocation = r1.DMD0ToTopCamBaseLocation;
                // Drift is how far the current DMD0-to-top-camera offset has moved from the base
                // value stored at calibration time.
                var drift = offset2 - dmd0ToTopCamBaseLocation;
                var invertMatrix = matrix.Invert();
                var temPos = this.RealWorldPosition;
                // Example: RealWorldPosition (100,50), locator origin (10,5), drift (0.02,-0.01),
                // OffsetX 30, OffsetY -20 give (90,45), then (89.98,45.01), then (89.95,45.03),
                // which is mapped through the inverted calibration matrix.
                temPos = temPos.Offset(-locatorOrigin.X, -locatorOrigin.Y);
                temPos = temPos.Offset(drift.ToPointD() * -1);
                aligmentPos = invertMatrix.Transform(temPos.Offset(-plat.OffsetX / 1000, -plat.OffsetY / 1000));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Keeps X from the coordinate's ideal position and replaces only Y.
        /// </summary>
        public void SetAligmentPos(double Y)
        {
            GrapAligmentPos = new PointD(Coordinate.GetIdealPos().X, Y);
        }

        /// <summary>
        /// Signaled in the finally blocks of GetMarkBledSup, GetMarks and UpdateInfo; it stays null
        /// until ResetHandle runs, and those methods would then throw in finally.
        /// </summary>
        public CancelableHandle Handle { get; private set; }

        public void ResetHandle()
        {
            Handle = new CancelableHandle("靶点" + MarkInfo.Name, null);
        }

        /// <summary>
        /// Single-mark variant: returns the real exposure position minus the ideal one, derived
        /// from the same grab position. Detection failure returns a zero point; a missing angle
        /// calibration throws NullReferenceException, which is logged and rethrown.
        /// </summary>
        public PointD GetMarkBledSup(ITableConfiguration platform)
        {
            try
            {
                var camera = Coordinate.TopCamera;
                var angle = CalibrationResultHelper.GetResult<CameraStageAngleCalibrationResult>(ca => ca.CameraName == camera.Name && ca.CoordName == Coordinate.Name);
                // Sensor center in pixels; a 2448 x 2048 frame gives (1223.5, 1023.5).
                var ccdCenter = new PointD((camera.FrameWidth - 1) / 2.0, (camera.FrameHeight - 1) / 2.0);
                // Size of one pixel on the stage: for example PixelSize 3.45 with LensRatio 0.5
                // gives 3.45 / 1000 / 0.5 = 0.0069 per pixel. GetMarkResult divides mark
                // dimensions by this.
                var pixelSize = camera.PixelSize / 1000.0 / angle.LensRatio;
                var camPixelPosition = ccdCenter;
                if (GetMarkResult(platform, CurrentImage, pixelSize, out camPixelPosition))   //补偿量
                {
                    // Calibrated center minus the mapped pixel position is the offset from the
                    // grab position to the mark in axis coordinates.
                    var vResult = angle.CCDcenter - angle.CCD2Axis.Transform(camPixelPosition);
                    var realPosition = GrapAligmentPos.Offset(vResult.ToPointD());
                    var realExposurePosition = CoordinatePositionHelper.ConverAlignmentToExposure(platform, Coordinate, realPosition);
                    var idealExposurePosition = CoordinatePositionHelper.ConverAlignmentToExposure(platform, Coordinate, IdealWorldPosition);
                    return (realExposurePosition - idealExposurePosition).ToPointD();
                }
                return new PointD();
            }
            catch (Exception e)
            {
                ZennenexContext.ExposureTrace[platform.Name]?.Error("markError", e.Message);
                throw e;
            }
            finally
            {
                // Signaled even when an exception escapes, so anything waiting on this mark is
                // always released.
                Handle.Set();
            }

        }

        /// <summary>
        /// Multi-mark detection with three outcomes. Virtual mode takes the ideal position and sets
        /// both flags. Detection with results sets Matched and checks the count against the
        /// job-type limit. Failed detection leaves the flags and list unchanged. Each outcome
        /// raises BindingUpdate, and every exception is logged and rethrown.
        /// </summary>
        public void GetMarks(ITableConfiguration platform)
        {
            try
            {
                var camera = Coordinate.TopCamera;
                Log.Info(platform.Name, $"Mark process with the camera: [{camera.Name}].");
                var angle= CalibrationResultHelper.GetResult<CameraStageAngleCalibrationResult>(ca => ca.CameraName == camera.Name && ca.CoordName == Coordinate.Name);
                var ccdCenter = new PointD((camera.FrameWidth-1)/2.0, (camera.FrameHeight-1)/2.0);
                var pixelSize = camera.PixelSize/1000.0/ angle.LensRatio;
                // This single-center list remains what gets logged in virtual mode; the detection
                // call replaces it, with an empty list on failure, since its out parameter is
                // always assigned.
                List<PointD> camPixelPosition =new List<PointD>() { ccdCenter};
                this.MeasuredCenter_before = camPixelPosition;
                var realPosition = GrapAligmentPos;
                // 内层 jobs use the inner-layer limit, all other job types the outer-layer limit.
                int limitNumber = JobProviderService.Instance.CurrentJob.JobType == JobType.内层 ? JudgeConfiguration.Instance.InnerLayerMarkLimitNumber: JudgeConfiguration.Instance.OuterLayerMarkLimitNumber;
                if (SystemConfiguration.Instance.RunMode == RunMode.虚拟软件)
                {
                    //虚拟软件模式下跳过拍照靶点，直接使用理想位置
                    this.RealWorldPosition_before.Add(IdealWorldPosition);
                    CatchSet(); 
                    NumberSet();
                    this.BindingUpdate?.Invoke(this);
                }
                else if (GetMarkResults(platform, CurrentImage, pixelSize, out camPixelPosition))   //补偿量
                {
                    // Zero detections clear the positions, reset both flags, notify and return
                    // early, which skips the AlignmentPosition update and the info log; Handle is
                    // still signaled by finally.
                    if (camPixelPosition.Count == 0)
                    {
                        this.RealWorldPosition_before = new List<PointD>();
                        CatchReset();
                        NumberReset();
                        this.BindingUpdate?.Invoke(this);
                        return;
                    }
                    CatchSet();
                    // More marks than the limit (for example 3 found with a limit of 2) clears
                    // NumberCorresponded, while Matched stays true and all 3 positions are still
                    // converted and stored.
                    if (camPixelPosition.Count > limitNumber)
                        NumberReset();
                    else
                        NumberSet();
                    for (int i = 0; i < camPixelPosition.Count; i++)
                    {
                        // Axis offset of this detected mark from the grab position, from the same
                        // angle calibration as GetMarkBledSup.
                        var vResult1 = angle.CCDcenter - angle.CCD2Axis.Transform(camPixelPosition[i]);
                        if (AlignmentConfiguration.Instance.PhotoMode== PhotoMode.飞拍模式)
                        {
                            //线性度标定补偿
                            var linearityCalibration = GetTableFlyCalibLinearityResult(platform);
                            // The layer's ExposureTime, truncated to int, is the lookup key into
                            // the linearity table. A time outside the table throws
                            // KeyNotFoundException.
                            var exposureTime = (int)JobProviderService.Instance.Layers[platform.CurrentLayserSide].ExposureTime;
                            double Lineoffset = 0;
                            // The left top camera uses the table entry's X component and the right
                            // top camera its Y component; any other camera adds 0. The chosen
                            // value is always added to the Y offset. The table is rebuilt for each
                            // detected mark.
                            if (camera.Name == platform.CoordAlgnmentLeft.TopCamera.Name)
                            {
                                Lineoffset = linearityCalibration[exposureTime].X;
                            }
                            else if (camera.Name == platform.CoordAlgnmentRight.TopCamera.Name)
                            {
                                Lineoffset = linearityCalibration[exposureTime].Y;
                            }
                            vResult1.Y += Lineoffset;
                        }
                        // Overwritten on each pass, so after the loop it holds only the last
                        // mark's axis position, which AlignmentPosition receives.
                        realPosition = GrapAligmentPos.Offset(vResult1.ToPointD());
                        var realExposurePosition = CoordinatePositionHelper.ConverAlignmentToExposure(platform, Coordinate, realPosition);
                        this.RealWorldPosition_before.Add(realExposurePosition);
                    }
                    this.BindingUpdate?.Invoke(this);
                }
                else
                {
                    //取点结束仍未成功时
                    this.BindingUpdate?.Invoke(this);
                }
                this.AlignmentPosition = realPosition;
                //将提取出的靶点信息输出到日志当中,提取数量，提取位置， 相机信息， 
                string logMessage = $"相机:{camera.Name}-靶点数量上限:{limitNumber}-靶点数量:{camPixelPosition.Count}-各靶点像素坐标:{String.Join(";", camPixelPosition.Aggregate(string.Empty, (s, m) => s + (m.DecimalPoint(5) + ";"))).TrimEnd(';')}-各靶点轴对位坐标:{realPosition.DecimalPoint(5)}-各靶点曝光坐标:{String.Join(";",this.RealWorldPosition_before.Aggregate(string.Empty, (s, m) => s + (m.DecimalPoint(5) + ";"))).TrimEnd(';')}";
                // The logged message joins pixel and exposure positions with ';' and trims the
                // trailing separator; the axis position shown is only the last one computed.
                ZennenexContext.ExposureTrace[platform.Name]?.Info("markInfo", logMessage);
            }
            catch (Exception e)
            {
                ZennenexContext.ExposureTrace[platform.Name]?.Error("markError", e.Message);
                throw e;
            }
            finally
            {
                Handle.Set();
            }
        }

        /// <summary>
        /// 获取飞拍标定结果----曝光机拍照靶点偏差
        /// </summary>
        private Dictionary<int, VectorD> GetTableFlyCalibLinearityResult(ITableConfiguration platform)
        {
            // Builds a per-exposure-count table of fly-shot offsets by linear interpolation
            // between calibrated points, continuing past the last point with the last slope up to
            // FlyPhotoExposureUp. A missing calibration result throws.
            var linearityCalibResult = CalibrationResultHelper.GetResult<FlyPhotoOffsetCalibrationResult>(ca => ca.PlatFormName == platform.Name);
            if (null == linearityCalibResult)
            {
                throw new Exception("【" + platform.Name + "】飞拍没有标定结果");
            }
            int numKey = 0, numKey0 = 0;
            double averageX = 0, averageY = 0;
            int step = linearityCalibResult.ExposureStep;
            Dictionary<int, VectorD> calibResult = new Dictionary<int, VectorD>();
            Dictionary<int, VectorD> fullCalibResult = new Dictionary<int, VectorD>();
            // Each entry is split on '[' and then on ':'; a malformed entry throws from int.Parse,
            // VectorD.Parse or the array index. With no entries, the first-key lookup below uses
            // key 0 and throws KeyNotFoundException.
            string[] result = linearityCalibResult.FlyCalidResults.Split(new[] { '[' }, StringSplitOptions.RemoveEmptyEntries);
            //key 为各个点对应的曝光次数，value为差值
            foreach (string res in result)
            {
                var r = res.TrimEnd(']').Split(':');
                calibResult[int.Parse(r[0])] = VectorD.Parse(r[1]);
            }
            // Sorted keys give the segments an ascending order for interpolation.
            List<int> numKeys = ((from c in calibResult
                                  select c.Key).OrderBy(c => c)).ToList<int>();
            // 设置第一个次数对应的线性度为测试结果的第一个点的数值 
            fullCalibResult.Add(numKeys.FirstOrDefault(), calibResult[numKeys.FirstOrDefault()]);
            // The loop runs one step past the last index. On that pass numKey and the averages
            // keep their previous values, so the final segment's slope is extended beyond the last
            // calibrated key.
            for (int i = 1; i <= numKeys.Count; i++)
            {
                numKey0 = numKeys[i - 1];   //前一个标注点对应的曝光次数
                // Example: keys 0 and 10 with step 10. The first pass fills 1..10 with v0 +
                // j*(v10-v0)/10, so key 10 equals v10. The extra pass fills 11..20 from v10 with
                // the same slope.
                if (i <= numKeys.Count - 1)
                {
                    numKey = numKeys[i];     //后一个标注点对应的曝光次数  
                    averageX = (calibResult[numKey].X - calibResult[numKey0].X) / step; //两次标定之间，每次拍照的线性度补偿量
                    averageY = (calibResult[numKey].Y - calibResult[numKey0].Y) / step;
                }
                // Keys are expected to lie exactly step apart; a shorter gap makes numKey0 + j hit
                // an existing key, and Dictionary.Add then throws ArgumentException.
                for (int j = 1; j <= step; j++)
                {
                    // Stops adding once the largest key reaches FlyPhotoExposureUp; with a limit
                    // of 15 the example above ends at key 15, since the check runs before each
                    // Add.
                    if (fullCalibResult.Keys.Max() < linearityCalibResult.FlyPhotoExposureUp)   //考虑极限拍照次数
                    {
                        fullCalibResult.Add(numKey0 + j, new VectorD(calibResult[numKey0].X + j * averageX, calibResult[numKey0].Y + j * averageY));
                    }
                }
            }
            return fullCalibResult;
        }

        /// <summary>
        /// Matched and NumberCorresponded change only through these four setters, called by
        /// GetMarks and UpdateInfo.
        /// </summary>
        public void CatchSet()
        {
            Matched = true;
        }
        public void CatchReset()
        {
            Matched = false;
        }
        public void NumberSet()
        {
            NumberCorresponded = true;
        }
        public void NumberReset()
        {
            NumberCorresponded = false;
        }

        public SizeD MeasuredMarkSize { get; set; }
        /// <summary>
        /// Single pixel center, written by the single-mark GetMarkResult and copied by UpdateInfo.
        /// </summary>
        public PointD MeasuredCenter { get; set; }

        /// <summary>
        /// Pixel centers of the last multi-mark detection; each extractor path assigns the list it
        /// returns, and UpdateInfo shares the same list reference rather than copying it.
        /// </summary>
        public List<PointD> MeasuredCenter_before { get; set; }

        /// <summary>
        /// A mark not found yet (no RealWorldPosition) or not given a coordinate shows those parts
        /// empty; FindMark writes every mark of a group before grabbing it.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Cam-Location=[{0:F5},{1:F5}] mm,", MarkInfo.CenterX, MarkInfo.CenterY) +
                   string.Format("Cam-Size=[{0},{1}] mm,", MarkInfo.Width, MarkInfo.Height) +
                   string.Format("IDEAL=[{0:F5},{1:F5}] mm,", IdealWorldPosition.X, IdealWorldPosition.Y) +
                   string.Format("MATCHED={0},", Matched)+
                   string.Format("REAL=[{0:F5},{1:F5}] mm", RealWorldPosition?.X,RealWorldPosition?.Y)+
                   "Coordinate.Name="+Coordinate?.Name;
        }

        public int LocationIndex { get; set; }

        public string LocationDescription { get; set; }


        /// <summary>
        /// 靶点查找
        /// </summary>
        /// <param name="platform">当前平台</param>
        /// <param name="image">采集到的靶点图像</param>
        /// <param name="markPixelCenter">靶点在靶点图像中的像素位置</param>
        public bool GetMarkResult(ITableConfiguration platform,  CameraImageData image, double pixelSize, out PointD markPixelCenter)
        {
            // Discards the measured size; the full overload still stores it in MeasuredMarkSize.
            return GetMarkResult(platform, image, pixelSize, out markPixelCenter, out var size);
        }

        /// <summary>
        /// 多靶点查找
        /// </summary>
        public bool GetMarkResults(ITableConfiguration platform, CameraImageData image, double pixelSize, out List<PointD> markPixelCenter)
        {
            // Discards the measured size, as the single-mark overload does.
            return GetMarkResults(platform, image, pixelSize, out markPixelCenter, out var size);
        }

        /// <summary>
        /// On any extractor exception, logs a warning, optionally saves an error image, and returns
        /// false with a zero center. Success returns true even if the extractor returns a zero
        /// point.
        /// </summary>
        public bool GetMarkResult(ITableConfiguration platform, CameraImageData image, double pixelSize, out PointD markPixelCenter, out SizeD size)
        {
            size = SizeD.Empty;
            var layer = JobProviderService.Instance.Layers[platform.CurrentLayserSide];       //当前台子的层
            var job = JobProviderService.Instance.CurrentJob;
            var saveMode = AlignmentConfiguration.Instance.ImageSaveMode;
            //保存靶点查找是的拍照结果
            var saveDir = FileSystem.GetTmpDirectory("MVService", "Alignment", layer.Name);
            // Capture images are saved before detection, so they are written whether or not
            // extraction succeeds.
            if (saveMode.HasFlag(ImageSaveMode.拍照保存))
            {
                if (!System.IO.Directory.Exists(saveDir)) System.IO.Directory.CreateDirectory(saveDir);
                image.SaveAsBitmap(System.IO.Path.Combine(saveDir, $"capture_{Coordinate.TopCamera.Name}_{XTimer.Now:yyyy_MM_dd_HH_mm_ss.fff}.bmp"));
            }
            markPixelCenter = PointD.Zero;
            try
            {
                var markWidthPixel = MarkInfo.Width / pixelSize;
                var markHeightPixel = MarkInfo.Height / pixelSize;
                var param1 = new CircleExtractParam();
                // An out-of-range score or edge strength is corrected on the shared job object
                // itself, so later calls and other marks see 0.6 or 30.
                if (job.Score < 0 || job.Score > 1)
                {
                    job.Score = 0.6f;
                }
                param1.Score = (float)job.Score;
                param1.Background = (BackGround)job.MarkBackGround;     //查找边缘是靶点比图像背景更暗

                if (job.EdgeStrength < 10 || job.EdgeStrength > 100)
                {
                    job.EdgeStrength = 30;
                }
                // Edge strength 10..100 is scaled to 0.1..1.0; the default 30 becomes 0.3.
                param1.EdgeStrength = job.EdgeStrength / 100d;
                // Radius is half the mean of the mark size in pixels: width 1.0 and height 1.2 at
                // 0.005 per pixel give 200 and 240, a mean of 220 and a radius of 110.
                param1.Radius = ((float)((markWidthPixel + markHeightPixel)/2d)) / 2.0f;
                param1.OutOfFocusScore = job.OutOfFocusScore;//管控离焦量
                param1.CircleNum = MarkInfo.CircleNumber;
                MeasuredCenter = markPixelCenter= MVService<CircleExtractParam>.Instance.ExtractMark(param1, new[] { image }, ref size);
                MeasuredMarkSize = size;
                return true;
            }
            catch (Exception e)
            {
                Log.Warn(this, "GetMarkResult error in runtimMarkInfo", e);
                ZennenexContext.ExposureTrace[platform.Name]?.Warn("GetMarkResult", "GetMarkResult error", e);
                if (saveMode.HasFlag(ImageSaveMode.错误保存))
                {
                    //如果拍照顺利，但是靶点查找没找到，保存临时图像方便调试
                    if (!System.IO.Directory.Exists(saveDir)) System.IO.Directory.CreateDirectory(saveDir);
                    image.SaveAsBitmap(System.IO.Path.Combine(saveDir, $"error_{Coordinate.TopCamera.Name}_{DateTime.Now:yyyy_MM_dd_HH_mm_ss.fff}.bmp"));
                }
                return false;
            }
        }

        /// <summary>
        /// Chooses the extractor by MarkType: MultiCircle goes to the sun-circle extractor and
        /// every other value to the circle extractor. Any exception returns false with an empty
        /// list.
        /// </summary>
        public bool GetMarkResults(ITableConfiguration platform, CameraImageData image, double pixelSize, out List<PointD> markPixelCenter, out SizeD size)
        {
            size = SizeD.Empty;
            var layer = JobProviderService.Instance.Layers[platform.CurrentLayserSide];       //当前台子的层
            var job = JobProviderService.Instance.CurrentJob;
            var saveMode = AlignmentConfiguration.Instance.ImageSaveMode;
            //保存靶点查找是的拍照结果
            var saveDir = FileSystem.GetTmpDirectory("MVService", "Alignment", layer.Name);
            if (saveMode.HasFlag(ImageSaveMode.拍照保存))
            {
                if (!System.IO.Directory.Exists(saveDir)) System.IO.Directory.CreateDirectory(saveDir);
                image.SaveAsBitmap(System.IO.Path.Combine(saveDir, $"capture_{Coordinate.TopCamera.Name}_{XTimer.Now:yyyy_MM_dd_HH_mm_ss.fff}.bmp"));
            }
            // Assigned before the try block, so callers get an empty list, not null, when
            // extraction throws.
            markPixelCenter = new List<PointD>();
            var markWidthPixel = MarkInfo.Width / pixelSize;
            var markHeightPixel = MarkInfo.Height / pixelSize;
            try
            {
                switch (MarkInfo.MarkType)
                {
                    //多圆靶点查找
                    case (int)MarkType.MultiCircle:
                        var param2 = new SunCircleExtractParam();
                        if (job.Score < 0 || job.Score > 1)
                        {
                            job.Score = 0.6f;
                        }
                        param2.Score = (float)job.Score;
                        param2.Background = (BackGround)job.MarkBackGround;     //查找边缘是靶点比图像背景更暗
                        if (job.EdgeStrength < 10 || job.EdgeStrength > 100)
                        {
                            job.EdgeStrength = 30;
                        }
                        param2.edge_Strength = (job.EdgeStrength) / 100d;
                        // The multi-circle radius uses only the width: 200 pixels wide gives 100
                        // regardless of height.
                        param2.Radius = ((float)(markWidthPixel)) / 2.0f;
                        param2.outOfFocusScore = job.OutOfFocusScore;
                        param2.CircleNum = MarkInfo.CircleNumber;
                        markPixelCenter = MVService<SunCircleExtractParam>.Instance.ExtractMarks(param2, new[] { image }, ref size);
                        MeasuredCenter_before = markPixelCenter;
                        MeasuredMarkSize = size;
                        return true;
                    default:                       
                        var param1 = new CircleExtractParam();
                        if (job.Score < 0 || job.Score > 1)
                        {
                            job.Score = 0.6f;
                        }
                        param1.Score = (float)job.Score;
                        param1.Background = (BackGround)job.MarkBackGround;     //查找边缘是靶点比图像背景更暗
                        if (job.EdgeStrength < 10 || job.EdgeStrength > 100)
                        {
                            job.EdgeStrength = 30;
                        }
                        param1.EdgeStrength = job.EdgeStrength / 100d;
                        param1.Radius = ((float)((markWidthPixel+ markHeightPixel) / 2d)) / 2.0f;
                        param1.OutOfFocusScore = job.OutOfFocusScore;
                        param1.CircleNum = MarkInfo.CircleNumber;
                        markPixelCenter  = MVService<CircleExtractParam>.Instance.ExtractMarks(param1, new[] { image }, ref size);
                        MeasuredCenter_before = markPixelCenter;
                        MeasuredMarkSize = size;
                        return true;
                }                
            }
            catch (Exception e)
            {
                Log.Warn(this, "GetMarkResult error in runtimMarkInfo", e);
                ZennenexContext.ExposureTrace[platform.Name]?.Warn("GetMarkResult", "GetMarkResult error", e);
                if (saveMode.HasFlag(ImageSaveMode.错误保存))
                {
                    //如果拍照顺利，但是靶点查找没找到，保存临时图像方便调试
                    if (!System.IO.Directory.Exists(saveDir)) System.IO.Directory.CreateDirectory(saveDir);
                    image.SaveAsBitmap(System.IO.Path.Combine(saveDir, $"error_{Coordinate.TopCamera.Name}_{DateTime.Now:yyyy_MM_dd_HH_mm_ss.fff}.bmp"));
                }
                return false;
            }
        }

        /// <summary>
        /// 使用指定的查找参数进行多靶点查找
        /// </summary>
        public bool GetMarksWithOtherParam(CameraImageData image, double pixelSize, double score, BackGround background, int edgestrength, double outoffocusscore, out List<PointD> markPixelCenter, out SizeD size)
        {
            // Takes score, background, edge strength and focus score from the arguments instead of
            // the job. Corrections stay local and are not written back, no images are saved, and
            // the circle extractor is used whatever the MarkType.
            size = SizeD.Empty;
            markPixelCenter = new List<PointD>();
            var markWidthPixel = MarkInfo.Width / pixelSize;
            var markHeightPixel = MarkInfo.Height / pixelSize;
            try
            {
                var param1 = new CircleExtractParam();
                if (score < 0 || score > 1)
                {
                    score = 0.6f;
                }
                param1.Score = (float)score;
                param1.Background = background;
                if (edgestrength < 10 || edgestrength > 100)
                {
                    edgestrength = 30;
                }
                param1.EdgeStrength = edgestrength / 100d;
                param1.Radius = ((float)((markWidthPixel + markHeightPixel) / 2d)) / 2.0f;
                param1.OutOfFocusScore = outoffocusscore;
                param1.CircleNum = MarkInfo.CircleNumber;
                MeasuredCenter_before = markPixelCenter = MVService<CircleExtractParam>.Instance.ExtractMarks(param1, new[] { image }, ref size);
                MeasuredMarkSize = size;
                return true;
            }
            catch (Exception e)
            {
                Log.Warn(this, "GetMarkResults error in getmarkswithotherparam", e);
                return false;
            }
        }

        /// <summary>
        /// Handler subscribed by BindingMark. It starts a fresh Handle, copies the source's grab
        /// position and image, then mirrors its detection result; the finally block signals the new
        /// Handle.
        /// </summary>
        private void UpdateInfo(RuntimeMarkInfo runtimeMark)
        {
            try
            {
                ResetHandle();
                SetAligmentPos(runtimeMark.GrapAligmentPos);
                SetCurrentImage(runtimeMark.CurrentImage);
                // Any stored position sets both flags true, even when the source mark had
                // NumberCorresponded cleared for exceeding the limit.
                if (runtimeMark.RealWorldPosition_before.Count > 0)
                {
                    CatchSet();
                    NumberSet();
                    // Copied into a new list, so later appends to the source's list in GetMarks do
                    // not show up here.
                    RealWorldPosition_before = new List<PointD>(runtimeMark.RealWorldPosition_before);
                    MeasuredMarkSize = runtimeMark.MeasuredMarkSize;
                    MeasuredCenter = runtimeMark.MeasuredCenter;
                    MeasuredCenter_before = runtimeMark.MeasuredCenter_before;
                }
                else
                {
                    RealWorldPosition_before = new List<PointD>();
                    CatchReset();
                    NumberReset();
                }
            }
            finally
            {
                Handle.Set();
            }
        }

    }
}
