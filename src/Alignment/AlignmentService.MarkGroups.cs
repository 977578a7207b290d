/*
 * Turns a job's alignment marks into camera work for one table. GetRegionMarks maps each board
 * region, with its default matrix and that matrix's inverse, to the inner marks lying in it.
 * GroupMarks splits marks into rows that fit one camera view height and gives each mark an enabled
 * alignment coordinate. AttachMarkInfo labels marks by panel, partition and corner.
 * ExtractorBledSupMarkInfo grabs one mark's image under B-LED supplementary light and always ends
 * by raising OnAlignmentMarkGrapped. All four read shared job and calibration state through
 * JobProviderService, ZennenexContext and CalibrationResultHelper.
 */
namespace Zennenex.Services.Alignment
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Zennenex.CalibrationLib.AlignmentToExposureCalibration;
    using Zennenex.CalibrationLib.BLedLocationCalibration;
    using Zennenex.CalibrationLib.CameraStageAngleCalibration;
    using Zennenex.Entities.ZennenexExposure;
    using Zennenex.Entities.ZennenexJob;
    using Zennenex.Kernal._2D;
    using Zennenex.Kernal.Camera;
    using Zennenex.Plugin.Common.Plugins.Camera;
    using Zennenex.Plugin.Common.Plugins.Platforms;
    using Zennenex.Product;
    using Zennenex.Product.Alarm;
    using Zennenex.Product.Configuration;
    using Zennenex.Product.Flow;
    using Zennenex.Database;
    using Zennenex.Services;
    using Zennenex.Services.Coordinates;
    using Zennenex.Services.Exceptions;
    using Zennenex.Services.Alignment;
    using Zennenex.Services.Job;
    public partial class AlignmentService : ServiceBase
    {
        // 补光的时候，是上来先补光再移动，所以不用电脑再搬动曝光行程了
        public void ExtractorBledSupMarkInfo(ITableConfiguration platform, RuntimeMarkInfo mark)
        {
            var layerSide = JobProviderService.Instance.Layers[platform.CurrentLayserSide];
            // Takes the first B-LED location calibration whose BLedName equals the mark name and
            // whose CheBled flag is set; when none matches, the mark cannot be lit and the method
            // throws before touching the camera.
            var br = CalibrationResultHelper
                                  .GetResults<BledLocationCalibrationResult>()
                                  .Where(c => c.BLedName == mark.MarkInfo.Name && c.CheBled)
                                  .FirstOrDefault();
            if (br == null)
                throw new Exception("未标定" + mark.MarkInfo.Name + "-辅位");
            var lt = br.LightType;
            var coor = mark.Coordinate;
            var cam = coor.TopCamera;
            // The supplementary-light exposure time is written onto the top camera itself, so it
            // stays in effect for any later grab on that camera until something else sets it.
            cam.ExposureTime = br.bledSupExposureTime;
            try
            {
                // The mark's handle is reset before the new image arrives, so SetCurrentImage and
                // SetAligmentPos start from a fresh state.
                mark.ResetHandle();
                CameraImageData image = null;
                // Both axis objects are held, Y first and then X, while the frame is taken, so the
                // grab cannot overlap other code that locks the same axes.
                lock (coor.Y)
                {
                    lock (coor.X)
                    {
                        image = coor.TopCamera.GetCurrentImage(lt);
                    }
                }
                mark.SetCurrentImage(image);
                mark.SetAligmentPos();
                OnAlignmentMarkGrapped(mark);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown untouched: it raises no alarm and skips the grapped
                // notification.
                throw;
            }
            catch (Exception ex)
            {
                this.RaiseAlarm(7304, "Mark extractor failed:" + ex.Message, AlarmLevel.Emergency);
                this.Error(platform.Name, string.Format("Camera: [{0}] mark extractor failed.", cam.Name), ex);
                // Even after a failed grab the mark is still reported as grapped, so listeners
                // waiting on each mark are not left hanging; the Emergency alarm 7304 and the
                // error log carry the failure.
                OnAlignmentMarkGrapped(mark);
            }
        }

        public IDictionary<RegionMatrixTuple, List<RuntimeMarkInfo>> GetRegionMarks(ITableConfiguration platform, Entities.ZennenexJob.EntityLayer layer)
        {
            // Starts from the platform's default region-to-matrix map; for the back side both keys
            // and matrices are rewritten below.
            var surfaceMatrix = ZennenexContext.GetDefaultMatrices(platform.Name);

            var locatorLocation = platform.LocatorLocation.ToVector();
            var pcbRegions = JobProviderService.Instance.LocalRegions.Select(c => c.R);
            var wholematrixFlip = Matrix.CreateDefault();
            // A mirror matrix is built only for the back side, with the board-flip mode set to 对位口
            // and more than one panel region. Otherwise wholematrixFlip stays the default matrix,
            // and multiplying by it below leaves the matrices as they are.
            if (platform.CurrentLayserSide == LayerSide.BACK
                && AlignmentConfiguration.Instance.BoardFlipMode == BoardFlipMode.对位口
                && pcbRegions.Count() > 1
                )
            {
                if (JobProviderService.Instance.CurrentJob.RegistrationFlipType == FlipType.左右翻转)
                    wholematrixFlip = wholematrixFlip.Scale(-1, 1, AlignmentConfiguration.Instance.ValidAreaWidth / 2, 0);
                else if (JobProviderService.Instance.CurrentJob.RegistrationFlipType == FlipType.上下翻转)
                    wholematrixFlip = wholematrixFlip.Scale(1, -1, 0, AlignmentConfiguration.Instance.ValidAreaHeight / 2);

                pcbRegions = pcbRegions.Select(c => c.TransformMatrix(wholematrixFlip));
            }

            if (platform.CurrentLayserSide == LayerSide.BACK)
            {
                var job = JobProviderService.Instance.CurrentJob;
                // On the back side each key is rebuilt from the job's region height and width, and
                // each matrix is combined with the flip matrix. The front side keeps the platform
                // defaults unchanged.
                surfaceMatrix = surfaceMatrix.ToDictionary(c => c.Key.FromJobRect(JobProviderService.Instance.CurrentJob.REGIONHEIGHT, JobProviderService.Instance.CurrentJob.REGIONWIDTHM), c => c.Value.Multiply(wholematrixFlip));
            }

            // Each region key carries its matrix and that matrix's inverse, so callers can map
            // both ways without inverting again. Its list holds the platform's inner marks whose
            // ideal position, taken relative to the locator, lies inside the region. A mark
            // outside every region ends up in no list.
            var regionMarks = surfaceMatrix.ToDictionary(c => new RegionMatrixTuple
            {
                FileName = c.Key.FileName,
                Region = c.Key.Region,
                DefaultMatrix = c.Value,
                InvertDefaultMatrix = c.Value.Invert(),//根据拼版的方向来转换
            },
                c => JobProviderService.Instance.InnerMarks[platform]
                                                .Where(d => c.Key.Region.Contains(d.IdealWorldPosition - locatorLocation))
                                                .ToList());
            var totalErrMsg = "";
            foreach (var item in regionMarks)
            {
                foreach (var mark in item.Value)
                {
                    // This second check tests the position relative to the locator, as the
                    // filter above does; any mark that fails is listed in the exception.
                    if (!item.Key.Region.Contains(mark.IdealWorldPosition - locatorLocation))
                    {
                        totalErrMsg += "坐标：" + mark.GetCamPosition().ToString() + "\r\n";
                    }
                }
            }

            if (totalErrMsg != "")
            {
                // Error code 1 lists the camera position of every failing mark in one message
                // instead of stopping at the first.
                throw new AlignmentServiceException(1u,
                                                           "有靶点不在板内，不在范围内的靶点有：\r\n " + totalErrMsg + "\r\n请检查靶点或者板宽是否设置合理!",
                                                          null);
            }
            return regionMarks;
        }

        public List<List<RuntimeMarkInfo>> GroupMarks(ITableConfiguration platform, IEnumerable<RuntimeMarkInfo> marks)
        {
            // Requires at least two alignment coordinates, because index 1 is read later. They are
            // sorted ascending by the exposure-space X of each one's ideal position. Near-equal
            // values (within 1e-10) compare as equal, and the sorted list is saved in the context
            // under "sortedAlignmentCoors".
            var sortedAlignmentCoors = ZennenexContext.GetCoordinate(platform.Name)
                                                   .Where(c => c.CoordinateType == CoordinateType.Alignment)
                                                   .ToList();
            sortedAlignmentCoors.Sort((a, b) =>
            {
                var posa = a.GetIdealPos();
                var expPosa = CoordinatePositionHelper.ConverAlignmentToExposure(platform, a, posa, platform.ExposureBaseAxisXPostion, true);
                var posb = b.GetIdealPos();
                var expPosb = CoordinatePositionHelper.ConverAlignmentToExposure(platform, b, posb, platform.ExposureBaseAxisXPostion, true); ;
                var diff = expPosa.X - expPosb.X;
                return Math.Abs(diff) < 1e-10 ? 0 : (diff > 0 ? 1 : -1);
            });
            ZennenexContext.Set(platform.Name, "sortedAlignmentCoors", sortedAlignmentCoors);
            var alignmentCoorsCount = sortedAlignmentCoors.Count;

            //计算平均放大倍率
            var cameraAngleResults = sortedAlignmentCoors.Select(ac => CalibrationResultHelper.GetResult<CameraStageAngleCalibrationResult>(r => r.CoordName == ac.Name && r.CameraName == ac.TopCamera.Name)).ToList();
            // Each coordinate needs a camera-stage angle calibration for its own top camera; a
            // single missing one stops grouping with error code 0.
            if (cameraAngleResults.Any(c => c == null))
            {
                throw new AlignmentServiceException(0u, "存在对位相机角度没有标定", null);
            }
            var avgRatio = cameraAngleResults.Average(r => r.LensRatio);
            var avgPixelSize = sortedAlignmentCoors.Select(ac => ac.TopCamera.PixelSize).Average();
            var avgFrameWidth = sortedAlignmentCoors.Select(ac => (int)ac.TopCamera.FrameWidth).Average();
            var avgFrameHeight = sortedAlignmentCoors.Select(ac => (int)ac.TopCamera.FrameHeight).Average();

            //计算视野	
            var viewWidth = avgPixelSize / 1000 * avgFrameWidth / avgRatio * 0.8;
            var viewHeight = AlignmentConfiguration.Instance.ViewHeight;
            var axesDistance = AlignmentConfiguration.Instance.AxesDistance;
            this.Info(platform.Name, "average ccd lens:{0:F5},average ccd frameWidth:{1} frameHeight:{2},viewWidth:{3:F3} viewHeight:{4:F3} mm,axesDistance:{5:F2}mm", avgRatio, avgFrameWidth, avgFrameHeight, viewWidth, viewHeight, axesDistance);

            //首先按照Y进行降序排序
            var sortedMarks = marks.ToList();
            // Marks are sorted by ideal Y in descending order (the larger Y comes first), so each
            // group below starts from the highest remaining mark.
            sortedMarks.Sort((m1, m2) =>
            {
                var m1m2diff = m1.IdealWorldPosition.Y - m2.IdealWorldPosition.Y;
                return Math.Abs(m1m2diff) < 1e-10 ? 0 : (m1m2diff > 0 ? -1 : 1);
            });

            var exposureCalibrations = new List<AlignmentToExposureCalibrationResult>();
            for (var coorID = 0; coorID < sortedAlignmentCoors.Count; coorID++)
            {
                exposureCalibrations.Add(CalibrationResultHelper.GetResult<AlignmentToExposureCalibrationResult>(p => p.CoordName == sortedAlignmentCoors[coorID].Name));
            }
            if (exposureCalibrations.Any(c => c == null))
            {
                throw new AlignmentServiceException(0u,
                                                         "存在对位到曝光没有标定",
                                                         null);
            }

            // middleX starts as the midpoint of the marks' X span and divides them between the
            // first and second coordinate.
            var minX = sortedMarks.Min(m => m.IdealWorldPosition.X);
            var maxX = sortedMarks.Max(m => m.IdealWorldPosition.X);
            var middleX = (minX + maxX) / 2;

            // One shared Y, the average of all marks converted into the first coordinate's
            // alignment space, is used to turn every coordinate's X travel limits into
            // exposure-space points.
            var cPosY = marks.Average(ms => CoordinatePositionHelper.ConvertExposureToAlignment(platform, sortedAlignmentCoors[0], ms.IdealWorldPosition, double.NaN).Y);

            var allCoorNegativeLimitX = sortedAlignmentCoors.Select(coor => CoordinatePositionHelper.ConverAlignmentToExposure(platform, coor, new PointD(coor.X.NegativeLimit, cPosY), double.NaN, true)).ToList();
            var allCoorPositiveLimitX = sortedAlignmentCoors.Select(coor => CoordinatePositionHelper.ConverAlignmentToExposure(platform, coor, new PointD(coor.X.PositiveLimit, cPosY), double.NaN, true)).ToList();

            // In this calibration mode the divide is pushed out of reach. On the load side it is
            // raised to at least the first coordinate's negative limit plus the axes distance plus
            // 10, and at least the second calibration's leftmost region edge. On the unload side
            // it is lowered to at most the second coordinate's positive limit minus the axes
            // distance minus 10, and at most the first calibration's rightmost region edge.
            if (SystemConfiguration.Instance.Calibmode == CalibMode.直接以外观的最大值来划分)
            {
                var calibratedLefts = exposureCalibrations.Select(result => result.Matrixs.Min(c => c.Region.Left + platform.LocatorLocation.X)).ToList();
                var calibratedRights = exposureCalibrations.Select(result => result.Matrixs.Max(c => c.Region.Right + platform.LocatorLocation.X)).ToList();

                if (platform.TableType == TableType.LoadSide)
                {
                    middleX = Math.Max(Math.Max(middleX, allCoorNegativeLimitX[0].X + AlignmentConfiguration.Instance.AxesDistance + 10), calibratedLefts[1]);
                }
                else
                {
                    middleX = Math.Min(Math.Min(middleX,
                                                allCoorPositiveLimitX[1].X - AlignmentConfiguration.Instance.AxesDistance - 10),
                                       calibratedRights[0]);
                }
            }

            var groups = new List<List<RuntimeMarkInfo>>();
            // A group grows while the Y gap plus half of each mark's height stays below the view
            // height. With view height 10 and marks at Y 50, 45 and 38, each 2 high: 5+1+1=7 joins
            // the first group, 12+1+1=14 breaks, and 38 starts a new group.
            for (int i = 0; i < sortedMarks.Count;)
            {
                var groupStart = sortedMarks[i];
                var group = new List<RuntimeMarkInfo>();
                groups.Add(group);
                group.Add(groupStart);
                i++;
                for (int j = i; j < sortedMarks.Count; j++)
                {
                    var candidate = sortedMarks[j];
                    var diffY = Math.Abs(groupStart.IdealWorldPosition.Y - candidate.IdealWorldPosition.Y) + groupStart.MarkInfo.Height / 2 + candidate.MarkInfo.Height / 2;

                    if (diffY >= viewHeight)
                    {
                        break;
                    }
                    group.Add(candidate);
                    i++;
                }
                // Within a group, marks are ordered by ascending X.
                group.Sort((a, b) => a.IdealWorldPosition.X > b.IdealWorldPosition.X ? 1 : (Math.Abs(a.IdealWorldPosition.X - b.IdealWorldPosition.X) < 1e-10 ? 0 : -1));
            }

            // The names of the first two sorted coordinates are saved before the list is cut down
            // to enabled ones, so the single-coordinate check can tell which one survived.
            var firstCoorName = sortedAlignmentCoors[0].Name;
            var secondCoorName = sortedAlignmentCoors[1].Name;

            sortedAlignmentCoors = sortedAlignmentCoors.Where(c => c.Enable).ToList();
            alignmentCoorsCount = sortedAlignmentCoors.Count;
            var realCoorCountInUse = sortedAlignmentCoors.Count;
            // With only one enabled coordinate, the check fails if it cannot reach marks on the
            // far side. On the load side with only the second coordinate left, no mark may lie
            // left of the first coordinate's negative limit plus the axes distance. On the unload
            // side with only the first left, none may lie right of the second's positive limit
            // minus the axes distance.
            if (sortedAlignmentCoors.Count == 1)
            {
                var coversAllMarks = true;
                if (platform.TableType == TableType.LoadSide && sortedAlignmentCoors[0].Name == secondCoorName)
                {
                    if (sortedMarks.Any(c => c.IdealWorldPosition.X < allCoorNegativeLimitX[0].X + AlignmentConfiguration.Instance.AxesDistance))
                    {
                        coversAllMarks = false;
                    }
                }
                else if (platform.TableType == TableType.UnloadSide && sortedAlignmentCoors[0].Name == firstCoorName)
                {
                    if (sortedMarks.Any(c => c.IdealWorldPosition.X > allCoorPositiveLimitX[1].X - AlignmentConfiguration.Instance.AxesDistance))
                    {
                        coversAllMarks = false;
                    }
                }
                if (!coversAllMarks)
                    throw new AlignmentServiceException(0u,
                                                             platform.Name + " 单坐标系状态的范围无法覆盖所有mark点",
                                                            null);
            }

            foreach (var group in groups)
            {
                if (group.Count == 0)
                    continue;

                /*************以下进行分区***************/
                #region
                if (group.Count == 1)/** 只有一个Mark点的情况 **/
                {
                    // A lone mark goes to the second coordinate when right of middleX, otherwise
                    // to the first. The modulo turns both into index 0 when only one coordinate is
                    // enabled.
                    if (group[0].IdealWorldPosition.X > middleX)
                    {
                        group[0].Coordinate = sortedAlignmentCoors[1 % realCoorCountInUse];
                    }
                    else
                    {
                        group[0].Coordinate = sortedAlignmentCoors[0 % realCoorCountInUse];
                    }
                    continue;
                }
                #endregion

                //每个坐标系负责相同数量的Mark点
                var countInCoor = (group.Count) / alignmentCoorsCount;
                var sortedGroup = group.OrderBy(m => m.IdealWorldPosition.X).ToList();
                // Each parallel iteration writes only its own mark's Coordinate. On the load side,
                // marks left of middleX are pinned to the first coordinate and the rest are spread
                // by index. On the unload side, marks right of middleX are pinned to the second
                // coordinate and the rest are spread.
                Parallel.For(0, sortedGroup.Count, (index) =>
                {
                    var m = sortedGroup[index];
                    if (platform.TableType == TableType.LoadSide)
                    {
                        if (m.IdealWorldPosition.X > middleX)
                        {
                            m.Coordinate = sortedAlignmentCoors[index / countInCoor % alignmentCoorsCount];
                        }
                        else
                        {
                            m.Coordinate = sortedAlignmentCoors[0 % realCoorCountInUse];
                        }
                    }
                    else
                    {
                        if (m.IdealWorldPosition.X > middleX)
                        {
                            m.Coordinate = sortedAlignmentCoors[1 % realCoorCountInUse];
                        }
                        else
                        {
                            m.Coordinate = sortedAlignmentCoors[index / countInCoor % alignmentCoorsCount];
                        }
                    }
                });
            }

            return groups;
        }

        public void AttachMarkInfo(List<RuntimeMarkInfo> marks, IEnumerable<RectD> pcbRegions, LayerSide layerSide, PointD locatorLocation)
        {
            #region 标注Mark四个角落信息 「左上|右上|左下|右下」
            // The corner labels use the centre of the marks' own bounding box, not the board. A
            // mark exactly on a centre line counts as lower or right.
            var minX = marks.Min(mark => mark.IdealWorldPosition.X);
            var minY = marks.Min(mark => mark.IdealWorldPosition.Y);
            var maxX = marks.Max(mark => mark.IdealWorldPosition.X);
            var maxY = marks.Max(mark => mark.IdealWorldPosition.Y);
            var cx = (maxX + minX) / 2;
            var cy = (maxY + minY) / 2;

            Parallel.ForEach(marks, (mark) =>
            {
                var x = mark.IdealWorldPosition.X;
                var y = mark.IdealWorldPosition.Y;
                var parts = JobProviderService.Instance.Partitions[layerSide];
                mark.PcbRegion = 0;
                mark.PortionRegion = 0;
                // The panel index comes from the region containing the mark's locator-relative
                // position. If none contains it, FindIndex gives -1, so the text becomes 拼版0 and
                // PcbRegion becomes -1.
                if (pcbRegions.Count() > 1)
                {
                    var regionIndex = pcbRegions.ToList().FindIndex(c => c.Contains((mark.IdealWorldPosition - locatorLocation).ToPointD()));
                    // LocationDescription is appended to, not reset here, so its prefix parts come
                    // before the corner text added below.
                    mark.LocationDescription += $"拼版{regionIndex + 1}";
                    mark.PcbRegion = regionIndex;
                }

                if (parts.Count() > 1)
                {
                    mark.LocationDescription += $"区域{mark.MarkInfo.SplitAreaNum}";
                    // SplitAreaNum is treated as one-based, so area 1 becomes PortionRegion 0.
                    mark.PortionRegion = mark.MarkInfo.SplitAreaNum - 1;
                }

                // LocationIndex follows the order 0 upper-left, 1 upper-right, 2 lower-left, 3
                // lower-right, with larger Y counted as upper.
                if (y > cy)
                {
                    if (x < cx)
                    {
                        mark.LocationIndex = 0;
                        mark.LocationDescription += "左上";

                    }
                    else
                    {
                        mark.LocationIndex = 1;
                        mark.LocationDescription += "右上";
                    }
                }
                else
                {
                    if (x < cx)
                    {
                        mark.LocationIndex = 2;
                        mark.LocationDescription += "左下";
                    }
                    else
                    {
                        mark.LocationIndex = 3;
                        mark.LocationDescription += "右下";
                    }
                }
            });
            #endregion
        }
    }
}
