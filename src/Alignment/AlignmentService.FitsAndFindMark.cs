/*
 * Computes the matrix that carries mark positions onto their measured world positions, and drives
 * the camera grabbing that produces those measurements. The inner-alignment methods choose a model
 * by mark count: two marks get a rotation plus translation built from midpoints, three go to
 * CalculateLinearScaleResult, and four or more go to a projection transform; a similarity fit is
 * reached separately through CalculateSimilarityScaleResult. Each calculation that lacks enough
 * marks raises a manual-release alarm, then throws AlignmentServiceException or returns null as
 * its flag asks. FindMark merges marks that share an ideal position and batches the rest by grid
 * index per coordinate. For each batch it moves X and calls MarkExtratorWorking, which waits on
 * motion and runs ExtractorMarkInfo for each mark, either in parallel or in sequence.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Zennenex.CalibrationLib;
using Zennenex.Cam.Common.Camera;
using Zennenex.Cam.Common.Cameras;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Entities.ZennenexJob.Entities;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Experiments;
using Zennenex.Kernal.Motor;
using Zennenex.Kernal.MotorControl;
using Zennenex.Kernal.Motors;
using Zennenex.Kernal.MotorControl.Configurations;
using Zennenex.Kernal.Thread;
using Zennenex.Kernal.Utity;
using Zennenex.MachineVision;
using Zennenex.Plugin.Common;
using Zennenex.Plugin.Common.Devices;
using Zennenex.Plugin.Common.Exceptions;
using Zennenex.Plugin.Common.Motion;
using Zennenex.Plugin.Common.Peripherals;
using Zennenex.Plugin.Common.Plugins.Camera;
using Zennenex.Plugin.Common.Plugins.LightSource;
using Zennenex.Plugin.Common.Plugins.PluginLog;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Events;
using Zennenex.Product.Exceptions;
using Zennenex.Product.Motion;
using Zennenex.Services.Alignment;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Exceptions;
using Zennenex.Services.Heartbeat;
using Zennenex.Services.Job;
using Zennenex.Services.Resources;
using RX = Zennenex.Services.Resources.RX;
using System.Windows.Forms;
#endregion

namespace Zennenex.Services.Alignment {
    public partial class AlignmentService : ServiceBase {

        #region 计算全局对位结果

        /// <summary>
        /// With exactly two marks this returns globalMatrix * defaultMatrix. With three marks, or
        /// four or more, it returns the linear or projection result directly, and defaultMatrix is
        /// not applied. The two-mark result maps the midpoint of the ideal positions onto the
        /// midpoint of the real positions and turns about it by the angle between the two
        /// mark-to-mark vectors.
        /// </summary>
        Matrix CalculateInnerAlignmentResult(Matrix defaultMatrix, IReadOnlyCollection<RuntimeMarkInfo> matchedMarks,
            bool throwExceptionIfFailed) {
            // Two marks are the minimum because one point fixes only translation and gives no
            // direction to measure an angle from. The alarm text is built from the found count and
            // the required 2.
            if (matchedMarks.Count < 2) {
                var message = RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", matchedMarks.Count, "内层", 2);
                RaiseAlarm(alarmId: 7013,
                    message: message,
                    alarmLevel: AlarmLevel.ErrorLevel2,
                    releaseType: AlarmRelease.Manual);

                if (throwExceptionIfFailed) {
                    throw new AlignmentServiceException(1, message);
                }

                return null;
            }

            if (matchedMarks.Count() > 3) {
                return CalculateNonLinearScaleResult(matchedMarks, throwExceptionIfFailed);
            }
            if (matchedMarks.Count() > 2) {
                return CalculateLinearScaleResult(matchedMarks, throwExceptionIfFailed);
            }
            // With exactly two marks, First and Last are the two entries in the collection's
            // enumeration order. Ideal and real positions must both be read in that same order;
            // reversing only one pair negates one vector and so flips the sign of the angle.
            var original1_Global_idealPos /*MarkIdeaInfo1 理想位置*/= matchedMarks.First().IdealWorldPosition;
            var original2_Global_idealPos /*MarkIdeaInfo2 理想位置*/= matchedMarks.Last().IdealWorldPosition;

            var defMatrix = Matrix.CreateDefault();

            var mat1_gidealpos_transformed /*MarkIdeaInfo1 变换后位置*/= defMatrix.Transform(original1_Global_idealPos);
            var mat2_gidealpos_transformed /*MarkIdeaInfo2 变换后位置*/ = defMatrix.Transform(original2_Global_idealPos);

            // Example: ideal points (0,0) and (10,0) give a midpoint of (5,0).
            var origin_avgidealpos /*变换后的点中点*/ = new PointD((mat1_gidealpos_transformed.X + mat2_gidealpos_transformed.X) / 2,
                (mat1_gidealpos_transformed.Y + mat2_gidealpos_transformed.Y) /2);

            var actual1 = matchedMarks.First().RealWorldPosition;
            var actual2 = matchedMarks.Last().RealWorldPosition;

            // Example: real points (1,1) and (1,11) give (1,6), which is where the ideal midpoint
            // lands under the resulting matrix.
            var actual_midpoint /*实际点中点*/ = new PointD((actual1.X + actual2.X) / 2,
                (actual1.Y + actual2.Y) / 2);

            //*************角度*************//
            //变换
            //1.原点到两个理想点中点（变换后的点）
            //2.旋转角度（变换后的角度）
            //移动
            //1.移动到实际的两个点的中点
            //2.角度接近0.0
            //*************角度*************//

            var g_idealpos_vector = mat1_gidealpos_transformed - mat2_gidealpos_transformed;
            var g_actualpos_vector = actual1 - actual2;
            var crossProcut = VectorD.CrossProduct(g_idealpos_vector, g_actualpos_vector);
            // Dividing the cross product by both lengths leaves the sine of the signed angle
            // between the ideal and real vectors, independent of their lengths. The two marks must
            // be distinct points, or a length is zero.
            var sinvalue = crossProcut / g_idealpos_vector.Length / g_actualpos_vector.Length;
            // Math.Asin returns radians in [-π/2, π/2]. For the example vectors (-10,0) and
            // (0,-10), which are perpendicular, the sine is ±1 and the angle ±π/2, with the sign
            // set by CrossProduct's operand order.
            var angle = Math.Asin(sinvalue);

            // Shifting the ideal midpoint to the origin first makes the rotation turn about that
            // midpoint, and the last offset carries it onto the real midpoint, so in the example
            // (5,0) ends at (1,6).
            var globalMatrix = Matrix.CreateDefault()
                .Offset(-origin_avgidealpos.ToVector())
                .Rotate(angle)
                .Offset(actual_midpoint.ToVector());

            // The two-point fit is composed with the caller's defaultMatrix; the operand order
            // matters because matrix products do not commute.
            var ret_matrix = globalMatrix * defaultMatrix;
            return ret_matrix;
        }

        /// <summary>
        /// Same dispatch and two-mark fit as the overload above. The extra platformName is used
        /// only to log the two real positions and the computed sine before Asin is applied.
        /// </summary>
        Matrix CalculateInnerAlignmentResult(string platformName,Matrix defaultMatrix, IReadOnlyCollection<RuntimeMarkInfo> matchedMarks,
            bool throwExceptionIfFailed)
        {
            if (matchedMarks.Count < 2)
            {
                var message = RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", matchedMarks.Count, "内层", 2);
                RaiseAlarm(alarmId: 7013,
                    message: message,
                    alarmLevel: AlarmLevel.ErrorLevel2,
                    releaseType: AlarmRelease.Manual);

                if (throwExceptionIfFailed)
                {
                    throw new AlignmentServiceException(1, message);
                }

                return null;
            }

            if (matchedMarks.Count() > 3)
            {
                return CalculateNonLinearScaleResult(matchedMarks, throwExceptionIfFailed);
            }
            if (matchedMarks.Count() > 2)
            {
                return CalculateLinearScaleResult(matchedMarks, throwExceptionIfFailed);
            }
            var original1_Global_idealPos /*MarkIdeaInfo1 理想位置*/= matchedMarks.First().IdealWorldPosition;
            var original2_Global_idealPos /*MarkIdeaInfo2 理想位置*/= matchedMarks.Last().IdealWorldPosition;

            var defMatrix = Matrix.CreateDefault();

            var mat1_gidealpos_transformed /*MarkIdeaInfo1 变换后位置*/= defMatrix.Transform(original1_Global_idealPos);
            var mat2_gidealpos_transformed /*MarkIdeaInfo2 变换后位置*/ = defMatrix.Transform(original2_Global_idealPos);

            var origin_avgidealpos /*变换后的点中点*/ = new PointD((mat1_gidealpos_transformed.X + mat2_gidealpos_transformed.X) / 2,
                (mat1_gidealpos_transformed.Y + mat2_gidealpos_transformed.Y) / 2);

            var actual1 = matchedMarks.First().RealWorldPosition;
            var actual2 = matchedMarks.Last().RealWorldPosition;

            var actual_midpoint /*实际点中点*/ = new PointD((actual1.X + actual2.X) / 2,
                (actual1.Y + actual2.Y) / 2);

            //*************角度*************//
            //变换
            //1.原点到两个理想点中点（变换后的点）
            //2.旋转角度（变换后的角度）
            //移动
            //1.移动到实际的两个点的中点
            //2.角度接近0.0
            //*************角度*************//

            var g_idealpos_vector = mat1_gidealpos_transformed - mat2_gidealpos_transformed;
            var g_actualpos_vector = actual1 - actual2;
            var crossProcut = VectorD.CrossProduct(g_idealpos_vector, g_actualpos_vector);
            var sinvalue = crossProcut / g_idealpos_vector.Length / g_actualpos_vector.Length;
            Info(platformName, $"内层对位Bled位置，MarkPos1:{actual1},MarkPos2:{actual2}, 角度，rad:{sinvalue};");

            var angle = Math.Asin(sinvalue);

            var globalMatrix = Matrix.CreateDefault()
                .Offset(-origin_avgidealpos.ToVector())
                .Rotate(angle)
                .Offset(actual_midpoint.ToVector());

            var ret_matrix = globalMatrix * defaultMatrix;
            return ret_matrix;
        }

        /// <summary>
        /// Two-point fit from parallel point lists instead of RuntimeMarkInfo: it pairs idealPos[0]
        /// with regionPos[0] and idealPos[1] with regionPos[1], and it never switches to the three-
        /// or four-mark models however many points are given. Only idealPos is counted, so
        /// regionPos must also hold at least two points.
        /// </summary>
        Matrix CalculateInnerAlignmentResult2(Matrix defaultMatrix, IList<PointD> idealPos, IList<PointD> regionPos,
           bool throwExceptionIfFailed)
        {
            if (idealPos.Count < 2)
            {
                var message = RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", idealPos.Count, "内层", 2);
                RaiseAlarm(alarmId: 7013,
                    message: message,
                    alarmLevel: AlarmLevel.ErrorLevel2,
                    releaseType: AlarmRelease.Manual);

                if (throwExceptionIfFailed)
                {
                    throw new AlignmentServiceException(1, message);
                }

                return null;
            }

            var original1_Global_idealPos /*MarkIdeaInfo1 理想位置*/= idealPos[0];
            var original2_Global_idealPos /*MarkIdeaInfo2 理想位置*/= idealPos[1];

            var defMatrix = Matrix.CreateDefault();

            var mat1_gidealpos_transformed /*MarkIdeaInfo1 变换后位置*/= defMatrix.Transform(original1_Global_idealPos);
            var mat2_gidealpos_transformed /*MarkIdeaInfo2 变换后位置*/ = defMatrix.Transform(original2_Global_idealPos);

            var origin_avgidealpos /*变换后的点中点*/ = new PointD((mat1_gidealpos_transformed.X + mat2_gidealpos_transformed.X) / 2,
                (mat1_gidealpos_transformed.Y + mat2_gidealpos_transformed.Y) / 2);

            var actual1 = regionPos[0];
            var actual2 = regionPos[1];

            var actual_midpoint /*实际点中点*/ = new PointD((actual1.X + actual2.X) / 2,
                (actual1.Y + actual2.Y) / 2);

            //*************角度*************//
            //变换
            //1.原点到两个理想点中点（变换后的点）
            //2.旋转角度（变换后的角度）
            //移动
            //1.移动到实际的两个点的中点
            //2.角度接近0.0
            //*************角度*************//

            var g_idealpos_vector = mat1_gidealpos_transformed - mat2_gidealpos_transformed;
            var g_actualpos_vector = actual1 - actual2;
            var crossProcut = VectorD.CrossProduct(g_idealpos_vector, g_actualpos_vector);
            var sinvalue = crossProcut / g_idealpos_vector.Length / g_actualpos_vector.Length;
            var angle = Math.Asin(sinvalue);

            var globalMatrix = Matrix.CreateDefault()
                .Offset(-origin_avgidealpos.ToVector())
                .Rotate(angle)
                .Offset(actual_midpoint.ToVector());

            var ret_matrix = globalMatrix *defaultMatrix;

            return ret_matrix;
        }

        /// <summary>
        /// Similarity fit from camera positions to real world positions, needing at least four
        /// marks. The platform is looked up by name in TableManager and must exist, since its
        /// current layer side decides whether camera positions are mirrored first.
        /// </summary>
        Matrix CalculateSimilarityScaleResult(string platformname, IReadOnlyCollection<RuntimeMarkInfo> matchedMarks,
          bool throwExceptionifFailed)
        {
            // 相似性变换
            // 至少4个mark
            var platform = TableManager.Instance.Tables.Where(ta => ta.Name == platformname).FirstOrDefault();
            if (matchedMarks.Count < 4)
            {
                var message = RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", matchedMarks.Count, EnumHelper.GetDescription(ScaleMode.SimilarityScale), 3);
                RaiseAlarm(alarmId: 7302,
                    message: message,
                    alarmLevel: AlarmLevel.ErrorLevel2,
                    releaseType: AlarmRelease.Manual);

                if (throwExceptionifFailed)
                {
                    throw new AlignmentServiceException(1, message);
                }

                return null;
            }

            // On the top side, camera positions go straight into SimilarityTransform with no
            // mirroring.
            if (platform.CurrentLayserSide == LayerSide.Top)
            {
                var matrix = SimpleMath.SimilarityTransform(matchedMarks.Select(rm => rm.GetCamPosition()).ToList(),
                    matchedMarks.Select(rm => rm.RealWorldPosition).ToList());

                return matrix;
            }

            // On other sides, every camera position is first passed through a matrix scaled by -1
            // in X and 1 in Y, and the mirrored points are fitted with SimilarityTransform_2.
            var mirrorMatrix = Matrix.CreateDefault().Scale(-1, 1, 0, 0);
            var camPos = matchedMarks.Select(rm => mirrorMatrix.Transform(rm.GetCamPosition())).ToList();
            var realPos = matchedMarks.Select(rm => rm.RealWorldPosition).ToList();

            var retMatrix = SimpleMath.SimilarityTransform_2(camPos, realPos);

            // Multiplying by the mirror afterwards lets the returned matrix take raw camera
            // positions directly.
            retMatrix = retMatrix.Multipy(mirrorMatrix);
            return retMatrix;
        }

        /// <summary>
        /// Three marks go to ViRigidTransform3D and four or more to AffineTransform, each fitted
        /// from camera positions to real world positions. Fewer than three raises alarm 7302 and
        /// then throws or returns null.
        /// </summary>
        Matrix CalculateLinearScaleResult(IReadOnlyCollection<RuntimeMarkInfo> matchedMarks, bool throwExceptionIfFailed) {
            var count = matchedMarks.Count;
            if (matchedMarks.Count < 3) {
                var message = RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", matchedMarks.Count, EnumHelper.GetDescription(ScaleMode.LinearScale), 3);
                RaiseAlarm(alarmId: 7302,
                    message: message,
                    alarmLevel: AlarmLevel.ErrorLevel2,
                    releaseType: AlarmRelease.Manual);

                if (throwExceptionIfFailed) {
                    throw new AlignmentServiceException(1, message);
                }

                return null;
            }

            var camPos = matchedMarks.Select(rm => rm.GetCamPosition()).ToList();
            var realPos = matchedMarks.Select(rm => rm.RealWorldPosition).ToList();

            return count== 3?
                ViTransform.ViRigidTransform3D(camPos, realPos):
                SimpleMath.AffineTransform(camPos,realPos);

        }

        /// <summary>
        /// Projection fit from camera to real positions, requiring at least four pairs.
        /// CalculateInnerAlignmentResult routes here whenever it has more than three marks.
        /// </summary>
        Matrix CalculateNonLinearScaleResult(IReadOnlyCollection<RuntimeMarkInfo> matchedMarks, bool throwExceptionifFailed) {
            // 透视变换
            // 至少4个mark
            if (matchedMarks.Count < 4) {
                var message = RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", matchedMarks.Count, EnumHelper.GetDescription(ScaleMode.NonLinear), 4);
                RaiseAlarm(alarmId: 7302,
                    message: message,
                    alarmLevel: AlarmLevel.ErrorLevel2,
                    releaseType: AlarmRelease.Manual);

                if (throwExceptionifFailed) {
                    throw new AlignmentServiceException(1, message);
                }

                return null;
            }

            var camPos = matchedMarks.Select(rm => rm.GetCamPosition()).ToList();
            var realPos = matchedMarks.Select(rm => rm.RealWorldPosition).ToList();

            var matrix = SimpleMath.ProjectionTransform(camPos, realPos);
            return matrix;
        }

        // 自由区段
        Matrix CalculateWishScaleResult(IReadOnlyCollection<RuntimeMarkInfo> matchedMarks,
            bool throwExceptionifFailed) {
            var retVal = Matrix.CreateDefault();
            return retVal;
        }
    

        #endregion 计算全局对位结果

        #region 绑定关联mark
        /// <summary>
        /// Nothing is rethrown here. Any exception from binding, motion or extraction, including
        /// cancellation, is logged with its stack, raised as alarm 7303 and swallowed, so the
        /// caller gets no failure signal from this method itself.
        /// </summary>
        public void FindMark(ITableConfiguration platform, IReadOnlyCollection<RuntimeMarkInfo> markGroup,ZennenexHandle moveYHandle) {
            try {
                #region 绑定
                var markinfos = markGroup.ToList();
                // Marks whose IdealWorldPosition compares equal are merged: the first of each
                // group has the others bound to it, and the others are removed from markinfos so
                // each ideal position is grabbed once. markGroup itself is left unchanged.
                var marksByPosition = markGroup.GroupBy(c => c.IdealWorldPosition);
                foreach (var item in marksByPosition)
                {
                    if (item.Count() > 1) {
                        var main = item.First();
                        var others = item.Skip(1);
                        foreach (var other in others) {
                            main.BindingMark(other);
                            markinfos.Remove(other);
                        }
                    }
                }
                // An empty group returns here; continuing would make Max over an empty dictionary
                // throw InvalidOperationException.
                if (markGroup.Count == 0) {
                    return;
                }

                #endregion 绑定

                #region 根据网格顺序处理

                Dump(platform.Name, "Current group has {0} marks:", markinfos.Count, markinfos.Aggregate(string.Empty, (s,m) => $"{s}{m};").TrimEnd(';'));
                // Each coordinate's marks are sorted by ideal X, so index i selects the mark with
                // the i-th smallest X for every coordinate.
                var coordMarkGroups = markinfos.GroupBy(m => m.Coordinate).ToDictionary(group => group.Key, group => group.OrderBy(m=>m.IdealWorldPosition.X).ToList());
                var maxCount = coordMarkGroups.Max(group => group.Value.Count);
                // Example: coordinate A with marks at X 10 and 30, and coordinate B with one mark
                // at X 20, give maxCount 2, so the batches are {A@10, B@20} and then {A@30}. A
                // coordinate with fewer marks simply drops out of later batches.
                for (var i = 0; i < maxCount; i++) {
                    var bindMarks = coordMarkGroups.Values.Where(v => v.Count > i).Select(ms => ms[i]).ToList();
                    // X is moved toward the first mark of the batch before extraction.
                    // MarkExtratorWorking then waits on the platform's move_x handle before
                    // grabbing.
                    Instance.moveX(platform, bindMarks,bindMarks.First());
                    MarkExtratorWorking(platform, bindMarks, moveYHandle);
                }
                #endregion 根据网格顺序处理
            }
            catch (Exception ex) {
                PluginLoggerHelper.StackInfoDetail(this,ex, "Find mark failed:");
                RaiseAlarm(alarmId: 7303,
                    message: "Find mark failed:" + ex.Message,
                    alarmLevel: AlarmLevel.ErrorLevel2,
                    releaseType: AlarmRelease.Manual);
                Error(platform.Name, "find mark error.", ex);
            }

           
        }
        /// <summary>
        /// Waits on the platform's move_x handle with no limit and on moveYHandle with a limit of
        /// 5000. It then grabs every mark of the batch, either all at once or one at a time.
        /// </summary>
        void MarkExtratorWorking(ITableConfiguration platform, List<RuntimeMarkInfo> marks,ZennenexHandle moveYHandle) {

            ZennenexContext.Get< ZennenexHandle > (platform.Name ,"move_x" )?.WaitDone(-1, true);
            moveYHandle?.WaitDone(5000, true);

            IDictionary<RuntimeMarkInfo, ZennenexHandle> handles
                = marks.ToDictionary(c => c, c => new ZennenexHandle(c.MarkInfo.Name));


            // Example: with AxesDistance 300 and the first two marks at X 0 and 400, the gap of
            // 400 exceeds 300, so every mark is extracted in parallel with no further X moves;
            // only the first two marks are compared. A cancellation rethrown inside ForAll reaches
            // FindMark wrapped in an AggregateException.
            if (marks.Count > 1 && Math.Abs(marks[1].IdealWorldPosition.X- marks[0].IdealWorldPosition.X) > AlignmentConfiguration.Instance.AxesDistance)// 如果两个点的相距距离超过轴系的安装距离，那么表示是对向对位，并行执行
            {
                marks.AsParallel().ForAll(mark => {
                    var markIdealCpos = CoordinatePositionHelper.ConvertExposureToAlignment(platform, mark.Coordinate, mark.IdealWorldPosition);
                    ExtractorMarkInfo(platform, mark, markIdealCpos);
                });
            }
            else
            {
                foreach (var mark in marks)
                {
                    // The first mark was already moved to by FindMark, so only later marks need
                    // their own moveX.
                    if (mark != marks.First())
                    {
                        Instance.moveX(platform, marks,mark);
                    }
                    // The mark's ideal world position is converted into alignment coordinates for
                    // its own coordinate before extraction.
                    var markIdealCpos = CoordinatePositionHelper.ConvertExposureToAlignment(platform, mark.Coordinate, mark.IdealWorldPosition);
                    ExtractorMarkInfo(platform, mark, markIdealCpos); 
                }
            }
        }
        /// <summary>
        /// Grabs one image for the mark using the current layer's exposure time and light type,
        /// sets its alignment position and hands GetMarks to ZennenexHandle.StartNew. It raises
        /// OnAlignmentMarkGrapped without waiting on the started handle.
        /// </summary>
        public void ExtractorMarkInfo(ITableConfiguration platform, RuntimeMarkInfo mark, PointD markIdealCpos)
        {
            var layer = JobProviderService.Instance.Layers[platform.CurrentLayserSide];
            var topcam = mark.Coordinate.TopCamera;
            // The exposure is written onto the camera object before GetCurrentImage is called, so
            // the grab uses the layer's value.
            topcam.ExposureTime = layer.ExposureTime;
            try
            {
                // Waits again for the platform's X move, so the image is taken only after that
                // handle reports done.
                ZennenexContext.Get<ZennenexHandle>(platform.Name, "move_x")?.WaitDone(-1,true);
                // The mark's handle is reset before the new image and alignment position are set,
                // and all three steps happen before GetMarks is started.
                mark.ResetHandle();
                mark.SetCurrentImage(topcam.GetCurrentImage(layer.LightType));
                mark.SetAligmentPos();
                ZennenexHandle.StartNew(() => {
                    mark.GetMarks(platform);
                });
                OnAlignmentMarkGrapped(mark);
            }
            catch (OperationCanceledException ope)
            {
                // Cancellation is passed on to the caller instead of raising an alarm here.
                throw ope;
            }
            catch (Exception ex)
            {
                RaiseAlarm(alarmId: 7304,
                    message: "Mark extractor failed:" + ex.Message,
                    alarmLevel: AlarmLevel.ErrorLevel2,
                    releaseType: AlarmRelease.Manual);

                Error(platform.Name,
                    $"Camera: [{topcam.Name}] mark extractor failed.",
                    ex);
                // The event is raised on failure too, so listeners hear about every attempt except
                // a cancelled one, whether or not the grab worked.
                OnAlignmentMarkGrapped(mark);
            }
        }
        #endregion 绑定关联mark

    }
}
