/*
 * Builds a production report for the layer just exposed on a table and saves it. RecordJobInfo
 * reads the current job, the layer geometry, room sensor readings, DLP calibration results, the
 * alignment results and the strips used, and copies them into one JobProduceInfo record. It then
 * adds board and job-mark data and saves the record. Where the board index goes depends on where
 * the enabled PLC sits. The caller's matrix list is cleared after a successful save, and any
 * exception is logged and not rethrown.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Zennenex.Kernal;
using Zennenex.Kernal._2D;
using Zennenex.Plugin.Common.Plugins.CCD.Location.Base;
using Zennenex.Services.Alignment;
using Zennenex.Services.Job;
using Zennenex.Services.Exposure;
using Zennenex.Product.Configuration;
using Zennenex.ProduceInfo;
using Zennenex.Kernal.Logs;
using Zennenex.Product.ProduceRecord;
using Zennenex.Kernal.Token;
using Zennenex.Product;
using Zennenex.Kernal.Utity;
using Zennenex.Entities.ZenneNexGeom;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Plugin.Common.Plugins.PLC;
using Zennenex.ProduceInfo.ProduceCapacity;
using Zennenex.Entities.Device;
using Zennenex.CalibrationLib.DMDLensRatioCalibration;
using Zennenex.CalibrationLib.DMDCenterLocationCalibration;
using Zennenex.CalibrationLib.DMDCenterOffsetToDMD0CenterCalibration;
using Zennenex.ProduceInfo.Info.HardwareInfo;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Entities.Enums;
using Zennenex.Entities.CalibInfo;
using Zennenex.Services.Bule;
using Zennenex.JobCommonUI;
using Zennenex.Kernal.Geometrys;
using Zennenex.Kernal.Misc;
using Zennenex.Product.Plugin;
using Zennenex.Product.Flow;
using Zennenex.CameraLibrary;
using Zennenex.Plugin.Common.Plugins.DLP;

namespace Zennenex.Services.Workflow
{
    /// <summary>
    /// 介质相关流程
    /// </summary>
    public partial class PrintWorkflow : ServiceBase
    {
        /// <summary>
        /// 记录生产报表
        /// </summary>
        /// <param name="table"></param>
        /// <param name="alignmentResult"></param>
        /// <param name="stripInfosInUsed"></param>
        /// <param name="matrixRealInFixedMeasure"></param>
        public void RecordJobInfo(ITableConfiguration table, IEnumerable<AlignmentResult> alignmentResult, IEnumerable<MotionExposureArgs> stripInfosInUsed, List<Matrix> matrixRealInFixedMeasure)
        {
            // One catch covers the whole body, so a failure at any step saves no record, leaves
            // table.BoardIndex as it was and skips clearing matrixRealInFixedMeasure.
            try
            {
                var capacity = new JobProduceInfo();

                //JE 偏差
                IEnumerable<RuntimeMarkInfo> markJE = new List<RuntimeMarkInfo>();
                // Mark keys are only collected when every alignment result has a JEError
                // dictionary; if any one is null, markJE stays empty. With no results at all, All
                // returns true and SelectMany yields nothing. Keys from all results are flattened
                // into one sequence.
                if (alignmentResult.All(c => c.JEError != null))
                {
                    markJE = alignmentResult.SelectMany(c => c.JEError.Keys);
                }
                //PE 偏差
                IEnumerable<RuntimeMarkInfo> markPE = new List<RuntimeMarkInfo>();
                // Same rule for PE: a single null PEError among the results leaves markPE empty.
                if (alignmentResult.All(c => c.PEError != null))
                {
                    markPE = alignmentResult.SelectMany(c => c.PEError.Keys);
                }
                var job = JobProviderService.Instance.CurrentJob;
                // The geometry is the one keyed by the layer object for the table's current side,
                // so it matches the layer name recorded below.
                var geom = JobProviderService.Instance.Geoms[JobProviderService.Instance.Layers[table.CurrentLayserSide]];
                // Sensors come from enabled sensor controllers, excluding DLP and laser
                // controllers, and skipping controllers whose Sensors is null. The query is lazy,
                // so each FirstOrDefault below enumerates the filter chain again.
                var sensorinfos = PluginHelper.QueryPlugins<ISensorController>(FilterAddonState.Enabled).Where(c => !(c is IDlpController) && !(c is Zennenex.Plugin.Common.Plugins.Laser.ILaserController)).Where(it => it.Sensors != null).SelectMany(c => c.Sensors);
                // Only the first sensor of each type is read; a missing one becomes "-1" in the
                // environment info.
                var temperature = sensorinfos.FirstOrDefault(c => c.SensorType == SensorType.ControlRoomTem);
                var humidity = sensorinfos.FirstOrDefault(c => c.SensorType == SensorType.ControlRoomHum);
                var vacuum = sensorinfos.FirstOrDefault(c => c.SensorType == SensorType.Vacuum);
                var dlpController = PluginHelper.QueryPlugin<IDlpController>(FilterAddonState.Enabled);
                // These DLPs drive both the DlpInfos list and the strip width of every strip
                // record.
                var dlps = dlpController.Dlps;

                // Calibration results are matched to DLPs by ID further down; a DLP with no result
                // gets placeholder values.
                var dmdLocations = Zennenex.Product.Flow.CalibrationResultHelper.GetResults<DMDCenterLocationCalibrationResult>();
                var dmdToDmd0Dis = Zennenex.Product.Flow.CalibrationResultHelper.GetResults<DMDCenterOffsetToDMD0CenterCalibrationResult>();
                var dmdRatioAngle = Zennenex.Product.Flow.CalibrationResultHelper.GetResults<DMDLensRatioCalibrationResult>();

                #region 基本信息
                capacity.JobName = job.Name;
                // Night is chosen only when more than 12 hours have passed since ShiftTime. For
                // example, a shift time of 08:00 gives Day at 15:00 (7 h) and Night at 21:00 (13
                // h).
                Duty duty = (DateTime.Now - SystemConfiguration.Instance.ShiftTime).TotalHours > 12 ? Duty.Night : Duty.Day;
                // ExposureTotalTime is the stopwatch time in seconds, so 12345 ms becomes
                // "12.345". ExposureSum adds the rows × cols of one format to the layer's Printed
                // count: 10 printed on a 2 × 3 format gives 16. ScaleX and ScaleY use Average,
                // which throws on an empty alignmentResult, and the catch then drops the record.
                // MarkInfos is filled only when alignment is needed, or for a Backup job on the
                // Secondary side; otherwise it is null. Each mark's positions are taken from
                // markJE by mark ID, with "-1, -1" when no entry is found. The markJE.Count() == 0
                // and markPE.Count() == 0 tests run first, so SelectMany never reaches a null
                // error dictionary. Those tests also leave JE and PE empty when the dictionaries
                // are present but empty.
                capacity.layerInfo = new LayerInfo
                {
                    TableName = table.Name,
                    LayerNum = Cache.Get<int>(table.Name + "LayerNum", 0),
                    ExposureTotalTime = (table.stopWatch.ElapsedMilliseconds / 1000d).ToString(),
                    AlignmentTime = table.AlignmentEndTime.Subtract(table.AlignmentStartTime).TotalSeconds.ToString("f3"),
                    RealExposureTime = table.ExposureEndTime.Subtract(table.ExposureStartTime).TotalSeconds.ToString("f3"),
                    Duty = duty.GetDescription(),
                    Worker = LoginToken.CurrentToken.User.Memo != null ? LoginToken.CurrentToken.User.Memo : "",
                    Name = JobProviderService.Instance.Layers[table.CurrentLayserSide].Name,
                    EndTime = DateTime.Now.ToString(),
                    StartTime = table.StartTime.ToString(),
                    LayerSide = table.CurrentLayserSide.ToString(),
                    ExposureSum = JobProviderService.Instance.Layers[table.CurrentLayserSide].Printed + (JobProviderService.Instance.CurrentJob.FormatRows * JobProviderService.Instance.CurrentJob.FormatCols),
                    LocatorLocation = table.LocatorLocation.ToText(),
                    LayId = JobProviderService.Instance.CurrentJob.ID,
                    JobType = JobProviderService.Instance.CurrentJob.JobType.GetDescription(),
                    EnviromentInfo = new EnviromentInfo
                    {
                        EnviromentTem = temperature != null ? temperature.Refresh().ToString("f3") : "-1",
                        EnviromentHum = humidity != null ? humidity.Refresh().ToString("f3") : "-1",
                        Vacuum = vacuum != null ? vacuum.Refresh().ToString("f6") : "-1"
                    },
                    DryFilmInfo = new DryFilmInfo
                    {
                        Dosage = job.ResistDosage,
                        Polarity = job.ResistPolarity.GetDescription(),
                        BledSpanTime = job.ResistBledSpan
                    },
                    //更新图形比例
                    AlignmentInfo = new AlignmentInfo
                    {
                        NeedAlignment = job.RegistrationAlignmentType == AlignmentType.CCD ? "是" : "否",
                        ScaleMode = job.RegistrationScaleMode.GetDescription(),
                        JE = job.RegistrationJE,
                        PE = job.RegistrationPE,
                        ScaleX = alignmentResult.Select(c => c.Matrix.ScaleX).Average(),
                        ScaleY = alignmentResult.Select(c => c.Matrix.ScaleY).Average(),
                        DefaultMatrix = alignmentResult.Select(c => c.Matrix).Aggregate("", (i, j) => i + j.ToString() + System.Environment.NewLine),
                        IdealScaleValue = matrixRealInFixedMeasure.Aggregate("", (i, j) => $"{i}实际X:{j.ScaleX.ToString("f6")} 实际Y :{j.ScaleY.ToString("f6")} \r\n"),
                        ScaleValue = alignmentResult.Select(c => c.Matrix).Aggregate("", (i, j) => i + string.Format("应用X:{0} 应用Y :{1} \r\n", j.ScaleX, j.ScaleY)),
                        ScaleOffset = $"X:{job.RegistrationScaleX} Y:{job.RegistrationScaleY}"
                    },
                    //资料信息
                    GemoInfo = new GemoInfo
                    {
                        GemberFilePath = geom.CamFilePath,
                        Width = geom.Width.ToString("f6"),
                        Height = geom.Height.ToString("f6"),
                        GemosRec = geom.GetRect().ToString()
                    },
                    //Mark点信息
                    MarkInfos = !((JobProviderService.Instance.CurrentJob.JobType != JobType.Backup || table.CurrentLayserSide != LayerSide.Secondary) && !JobProviderService.Instance.NeedAlignment) ? JobProviderService.Instance.Marks[table][table.CurrentLayserSide].Select(c => new MarkInfo
                    {
                        ID = c.ID,
                        CamPos = new PointD(c.CenterX, c.CenterY).DecimalPoint(5),
                        Width = c.Width.ToString("f6"),
                        Height = c.Height.ToString("f6"),
                        Name = c.Name,
                        AlignmentPos = markJE.FirstOrDefault(m => m.MarkInfo.ID == c.ID) != null ? markJE.FirstOrDefault(m => m.MarkInfo.ID == c.ID).AlignmentPosition.DecimalPoint(5) : "-1, -1",
                        IdeaExposurePos = markJE.FirstOrDefault(m => m.MarkInfo.ID == c.ID) != null ? markJE.FirstOrDefault(m => m.MarkInfo.ID == c.ID).IdealWorldPosition.DecimalPoint(5) : "-1, -1",
                        RealExposurePos = markJE.FirstOrDefault(m => m.MarkInfo.ID == c.ID) != null ? markJE.FirstOrDefault(m => m.MarkInfo.ID == c.ID).RealWorldPosition.DecimalPoint(5) : "-1, -1",
                        JE = markJE.Count() == 0 || alignmentResult.SelectMany(m => m.JEError).FirstOrDefault(m => m.Key.MarkInfo.ID == c.ID).Value == null ? string.Empty : alignmentResult.SelectMany(m => m.JEError).FirstOrDefault(m => m.Key.MarkInfo.ID == c.ID).Value.ToString(),
                        PE = markPE.Count() == 0 || alignmentResult.SelectMany(m => m.PEError).FirstOrDefault(m => m.Key.MarkInfo.ID == c.ID).Value == null ? string.Empty : alignmentResult.SelectMany(m => m.PEError).FirstOrDefault(m => m.Key.MarkInfo.ID == c.ID).Value.ToString()
                    }).ToList() : null,
                    //投影信息
                    DlpInfos = dlps.Select(c =>
                    {
                        // One entry per DLP. Angle and ratio come from the lens-ratio result, the
                        // position from the center-location result, and the distance to DMD0 from
                        // the offset result, each matched on the DLP ID. Missing results give
                        // "-1", (-1, -1) or (0, 0) respectively. ManualCompensate is the table's
                        // own per-DLP offset.
                        return new DlpInfo
                        {
                            DlpID = c.ID,
                            Angle = dmdRatioAngle.FirstOrDefault(d => d.DlpID == c.ID) != null ? dmdRatioAngle.FirstOrDefault(d => d.DlpID == c.ID).Angle.ToString("f6") : "-1",
                            Pos = dmdLocations.FirstOrDefault(d => d.DlpId == c.ID) != null ? dmdLocations.FirstOrDefault(d => d.DlpId == c.ID).Offset.ToPointD().DecimalPoint(5) : new PointD(-1, -1).DecimalPoint(5),
                            Radio = dmdRatioAngle.FirstOrDefault(d => d.DlpID == c.ID) != null ? dmdRatioAngle.FirstOrDefault(d => d.DlpID == c.ID).LensRatio.ToString("f6") : "-1",
                            FaculaBoundingBoxWidth = c.FaculaBoundingBoxSize.ToText(),
                            TriangleFaculaBoundingBoxWidth = c.TriangleFaculaBoundingBoxWidth,
                            EnableTriangle = dlpController.EnableTriangle ? "是" : "否",
                            ManualCompensate = table.GetDlpOffset(c.ID).ToPointD(),
                            DistanceToDMD0 = dmdToDmd0Dis.FirstOrDefault(d => d.DlpId == c.ID) != null ? dmdToDmd0Dis.FirstOrDefault(d => d.DlpId == c.ID).OffsetsToDmd0.ToPointD() : new PointD(0, 0)
                        };
                    }).ToList(),
                    //激光信息
                    LaserInfos = ZennenexContext.Get<List<LaserInfo>>(table.Name, "laserProduceInfos"),
                    stripInfos = stripInfosInUsed.Select(c =>
                    {
                        // One entry per strip used. DifferentVelOffset is looked up from the table
                        // by the strip's scan velocity, and ManualOffset by strip index.
                        // StripWidth is the first DLP's facula bounding box width, so every strip
                        // records the same width.
                        return new Zennenex.ProduceInfo.Info.ExposureFlow.StripInfo
                        {
                            scanDir = c.ScanDirection.GetDescription(),
                            DataStart = c.DataStart,
                            DataEnd = c.DataEnd,
                            ScanStart = c.ScanStart,
                            ScanEnd = c.ScanEnd,
                            ScanSpeed = c.ScanVelocity,
                            DifferentVelOffset = table.GetReverseOffset(c.ScanVelocity),
                            ManualOffset = table.GetStripOffset(c.StripIndex).ToPointD(),
                            StripWidth = dlps.FirstOrDefault().FaculaBoundingBoxSize.Width
                        };
                    }).ToList()
                };

                #endregion

                #region 工单信息设置

                // Job mark IDs are only read in online mode, from the table-scoped context.
                // Elsewhere the list stays empty and yields an empty string.
                var jobMarkIDs = new List<int>();
                if (OnlineConfiguration.Instance.OnlineMode)
                {
                    jobMarkIDs = ZennenexContext.Get<List<int>>(table.Name, "jobmarkIDs");
                }
                // JobMarkIDs joins the IDs with a trailing comma, so IDs 3 and 7 give "3,7,". A
                // null list from the context is stored as "".
                capacity.BoardInfo = new BoardInfo
                {
                    Width = job.FormatWidth,
                    Height = job.FormatHeight,
                    Rows = job.FormatRows,
                    Cols = job.FormatCols,
                    HorizontalMode = job.FormatHorizontalMode.GetDescription(),
                    VerticalMode = job.FormatVerticalMode.GetDescription(),
                    MarginLeft = job.FormatMarginLeft,
                    MargionBottom = job.FormatMarginBottom,

                    Tickness = job.FormatThickness,
                    FipMode = job.RegistrationFlipType.GetDescription(),
                    JobMarkIDs = jobMarkIDs == null ? "" : jobMarkIDs.Aggregate("", (string s, int e) => s + e.ToString() + ","),
                };

                // The summary is set before Save so that it becomes part of the stored record.
                capacity.SetResultSummary();
                var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Enabled);
                // With the PLC on the server, Save receives the table's current board index and
                // its return value replaces that index.
                if (plc != null && plc.PlcLocation == PlcLocation.Server)
                {
                    table.BoardIndex = capacity.Save(table.BoardIndex);
                }
                else
                {
                    // An upstream machine hands the board on to the line (OnlineEnd) under the ID of
                    // its new record, which the downstream machine looks the board up by.
                    var id = capacity.Save(-1);
                    // With no enabled PLC, or a PLC at any location other than Server or Up, the
                    // new ID is discarded and BoardIndex keeps its old value.
                    if (plc != null && plc.PlcLocation == PlcLocation.Up) table.BoardIndex = id;
                }
                // The list belongs to the caller and is emptied only after a successful save, so
                // the next layer starts without this layer's measured matrices.
                matrixRealInFixedMeasure.Clear();
                #endregion
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller cannot tell whether a record
                // was saved.
                Log.Error(this, "记录生产报表出现不可预知错误", ex);
            }

        }
    }
}
