/*
 * Holds the alignment service's events and the BLED support-point correction routine.
 * CorrectBledLocation sorts the table's bottom coordinates by exposure-space X, then for each
 * stored BLED location result moves the focus axis and stage, grabs a camera image and finds one
 * circle. The measured offset is saved on the result. The On… methods raise the manual-match and
 * manual-confirm events and read the handler's Success flag, so the UI decides the outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Zennenex.Kernal._2D;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Product.Flow;
using Zennenex.Product.Plugin;
using Zennenex.CalibrationLib.AlignmentCalibration;
using Zennenex.Kernal.LogHelper;
using Zennenex.Services.Coordinates;
using Zennenex.Database;
using Zennenex.Calibration.Results;
using Zennenex.CalibrationLib.AlignmentToExposureCalibration;
using Zennenex.Exceptions;
using Zennenex.Kernal;
using Zennenex.Kernal.Mark;
using Zennenex.Services.UI;
using Zennenex.ProduceInfo;
using Zennenex.Plugin.Common.Plugins.Camera;
using Zennenex.CalibrationLib.CameraStageAngleCalibration;
using Zennenex.CommonUI.Winform.Commons;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.MachineVision.Extrator.Circle;
using Zennenex.Services.Exposure;
using Zennenex.Entities;
using Zennenex.CalibrationLib.BLedLocationCalibration;
using Zennenex.JobCommonUI.Exposure;
using Newtonsoft.Json;
using Zennenex.MsgQueue.Producer;
using System.Windows.Forms;

namespace Zennenex.Services.Alignment
{
    public partial class AlignmentService : ServiceBase
    {
        /// <summary>
        /// Created once when the type is initialised and shared by every caller of the service.
        /// </summary>
        private static readonly AlignmentService _instance = new AlignmentService();

        public event EventHandler<AlignmentMarkGrappedEventArgs> AlignmentMarkGrpped;

        public event EventHandler<AlignmentMarkManualMatchEventArgs> AlignmentMarkManualMatch;

        public event EventHandler<AlignmentResultManualConfirmEventArgs> AlignmentResultManualConfirm;

        public event EventHandler<AlignmentResultManualConfirmEventArgs> AlignmentResultManualConfirmOnlyShow;

        /// <summary>
        /// Raised for each grabbed mark so subscribers can display it.
        /// </summary>
        private void OnAlignmentMarkGrapped(RuntimeMarkInfo mark)
        {
            this.AlignmentMarkGrpped?.Invoke(this, new AlignmentMarkGrappedEventArgs(mark));
        }

        public void CorrectBledLocation(ITableConfiguration table, ref BledDoInnerMark[] bleds)
        {
            var blednew = new List<BledDoInnerMark>(bleds);
            //直接处理没有ZFOCUS的bled
            var bledResults = CalibrationResultHelper.GetResults<BledLocationCalibrationResult>()
                .Where(c => blednew.Any(m => m.Bled.Name == c.BLedName));
            // Only coordinates of type BottomAAndBotoomB take part, and their order decides the
            // sign of the other-axis offset below.
            var coords = ZennenexContext.GetCoordinate(table.Name)
                                        .Where(c => c.CoordinateType == CoordinateType.BottomAAndBotoomB).ToList();
            // Sorts ascending by each coordinate's ideal position converted to exposure space. X
            // differences under 1e-10 count as equal, so near-identical positions do not flip
            // order.
            coords.Sort((a, b) =>
            {
                var apos = a.GetIdealPos();
                var aposS = CoordinatePositionHelper.ConverAlignmentToExposure(table, a, apos, table.ExposureBaseAxisXPostion, true);
                var bpos = b.GetIdealPos();
                var bposS = CoordinatePositionHelper.ConverAlignmentToExposure(table, b, bpos, table.ExposureBaseAxisXPostion, true);
                var s = aposS.X - bposS.X;
                return Math.Abs(s) < 1e-10 ? 0 : (s > 0 ? 1 : -1);
            });
            // bledResults is a deferred query, so the result set is read here, filtered to BLEDs
            // present in the passed array.
            foreach (var item in bledResults)
            {
                // The focus height comes from the stored result and is applied on the left
                // alignment Z axis before any image is taken.
                table.CoordAlgnmentLeft.Z.BeginMoveTo(item.ZFocus).WaitDone();
                var currentCoor = coords.First(c => c.Name == item.CoordName);
                // Moves the other coordinate's X away from the current mark. If the current
                // coordinate sorts first, the offset is +(AxesDistance + 100), otherwise negative;
                // with AxesDistance 300 that is ±400.
                var otherAxisOffset = (coords.IndexOf(currentCoor) == 0 ? 1 : -1) * (AlignmentConfiguration.Instance.AxesDistance + 100);
                var otherC = coords.Find(c => c.Name != item.CoordName);
                var otherCoordMarkPos = item.bledSupLocation.Offset(otherAxisOffset, 0);
                IDictionary<IAxis, double> pos = new Dictionary<IAxis, double>();
                pos.Add(currentCoor.X, item.bledSupLocation.X);
                pos.Add(otherC.X, otherCoordMarkPos.X);
                // Y moves first, then both X axes move together in one controller call, waiting
                // for each to finish.
                currentCoor.Y.BeginMoveTo(item.bledSupLocation.Y).WaitDone();
                PluginHelper.QueryPlugin<IMotionController>().BeginMove(pos, double.NaN).WaitDone();
                var cam = currentCoor.TopCamera;
                cam.ExposureTime = item.Exposuretime;
                // The calibration lookup for this camera and coordinate must exist; its lens ratio
                // and CCD transforms are used below.
                var stageAngleResult = CalibrationResultHelper.GetResult<CameraStageAngleCalibrationResult>(
                    ca => ca.CameraName == cam.Name && ca.CoordName == currentCoor.Name, true);
                // Length per pixel: for example PixelSize 5.5 gives 5.5 / 1000 / LensRatio 2 =
                // 0.00275.
                var pixLen = cam.PixelSize / 1000d / stageAngleResult.LensRatio;
                CircleExtractParam param = new CircleExtractParam();
                param.Score = 0.6f;
                param.Background = BackGround.Dark;
                param.EdgeStrength = 0.3;
                // Expected radius in pixels; a 0.5 diameter with 0.00275 per pixel gives 0.5 /
                // 0.00275 / 2 ≈ 90.9.
                param.Radius = (float)(item.bledSUpDiameter / pixLen) / 2;
                param.OutOfFocusScore = 0.5;
                param.CircleNum = 1;
                SizeD offset = new SizeD();
                var marks = CalibrationLib.MVService.MVService<CircleExtractParam>.Instance.ExtractMarks(param, new[] { cam.GetCurrentImage(item.LightType) }, ref offset);
                if (marks.Count > 0)
                {
                    // The vector from the found circle, mapped to axis units, to the CCD centre is
                    // the stage correction.
                    VectorD offsetCamera = stageAngleResult.CCDcenter - stageAngleResult.CCD2Axis.Transform(marks.First());
                    var suppos = currentCoor.GetIdealPos().Offset(offsetCamera.ToPointD());
                    var suposTrans = CoordinatePositionHelper.ConverAlignmentToExposure(table, currentCoor, suppos);
                    var nominalTrans = CoordinatePositionHelper.ConverAlignmentToExposure(table, currentCoor, item.bledSupLocation);
                    // Stores the difference between measured and nominal support positions, both
                    // in exposure coordinates, then persists it.
                    item.BledSupOffset = suposTrans - nominalTrans;
                    item.Save();
                }
                else
                {
                    // Any BLED whose support circle is not found stops the whole loop; results
                    // already saved stay saved.
                    throw new Services.Exceptions.MarkNotMatchedException(0, "bled辅助点无法抓到");
                }
            }
        }

        /// <summary>
        /// 进行人工识别
        /// </summary>
        /// <param name="notMatchedMarks">没有匹配的标记</param>
        /// <param name="platform">machine</param>
        /// <returns>人工识别是否成功</returns>
        public bool OnAlignmentMarksManualMatch(IDictionary<RectD, List<RuntimeMarkInfo>> notMatchedMarks, ITableConfiguration platform)
        {
            // With no subscriber there is no manual matching, so the method reports failure.
            if (AlignmentMarkManualMatch != null)
            {
                AlignmentMarkManualMatchEventArgs eventargs = new AlignmentMarkManualMatchEventArgs(notMatchedMarks, platform);
                AlignmentMarkManualMatch(this, eventargs);
                return eventargs.Success;
            }
            return false;
        }

        /// <summary>
        /// Success is whatever the handler sets on the event args; it is false when nobody
        /// subscribes.
        /// </summary>
        public bool OnAlignmentResultManualConfirm(ITableConfiguration table, IDictionary<(RectD geom, RectD model), AlignmentResult> alignmentResult)
        {
            if (AlignmentResultManualConfirm != null)
            {
                AlignmentResultManualConfirmEventArgs eventargs = new AlignmentResultManualConfirmEventArgs(table, alignmentResult);
                AlignmentResultManualConfirm(this, eventargs);
                return eventargs.Success;
            }
            return false;
        }

        /// <summary>
        /// Raises the confirm event for display only: no table is passed and no answer is read
        /// back.
        /// </summary>
        public void OnAlignmentResultManualConfirmOnlyShow(IDictionary<(RectD geom, RectD model), AlignmentResult> alignmentResult)
        {
            if (AlignmentResultManualConfirmOnlyShow != null)
            {
                AlignmentResultManualConfirmEventArgs eventargs = new AlignmentResultManualConfirmEventArgs(alignmentResult);
                AlignmentResultManualConfirmOnlyShow(this, eventargs);
            }
        }
    }
}
