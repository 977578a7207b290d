/*
 * Converts stage positions between an exposure coordinate and an alignment or bottom A/B
 * coordinate using stored calibration results, and moves exposure and alignment axes.
 * ConvertPosition applies, in one direction, the calibration matrix (per region in Normal mode,
 * single otherwise), the original locator location, the DMD-to-top-camera drift and the manual
 * table offset, and subtracts them before inverting the matrix in the other direction. With
 * separate exposure X, positions are also shifted by the gap between the shared
 * ReferenceAixsXPosition and the table's exposure base X, which the move helpers update after
 * exposure X moves.
 */
using System;
using System.Linq;
using Zennenex.CalibrationLib.AlignmentToExposureCalibration;
using Zennenex.CalibrationLib.DMDCenterLocationCalibration;
using Zennenex.CalibrationLib.TopCameraLocationCalibration;
using Zennenex.Entities;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Kernal;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Thread;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;
using Zennenex.Services.Exceptions;
namespace Zennenex.Services.Coordinates
{
    public static class CoordinatePositionHelper
    {
        /// <summary>
        /// NeedAddManualOffset is not passed here, so it keeps its default of false.
        /// </summary>
        public static PointD ConvertExposureToAlignment(ITableConfiguration platform, ICoordinate alignmentCoordinate, PointD worldPosition, double referenceXpos = double.NaN)
        {
            return ConvertPosition(platform, platform.CoordExpose, alignmentCoordinate, worldPosition, referenceXpos);
        }

        /// <summary>
        /// NeedAddManualOffset is passed through, but it only changes behaviour when the source
        /// coordinate's type is Exposure.
        /// </summary>
        public static PointD ConverAlignmentToExposure(ITableConfiguration platform, ICoordinate alignmentCoordinate, PointD customPosition, double referenceXpos = double.NaN, bool NeedAddManualOffset = false)
        {
            return ConvertPosition(platform, alignmentCoordinate, platform.CoordExpose, customPosition, referenceXpos, NeedAddManualOffset);
        }

        /// <summary>
        /// </summary>
        /// <param name="from">"From" coordinate</param>
        /// <param name="to">"To" coordinate</param>
        /// <param name="fromPosition">"From" world position to convert</param>
        public static PointD ConvertPosition(ITableConfiguration platform, ICoordinate from, ICoordinate to, PointD fromPosition, double referenceAixsXPosition = double.NaN, bool NeedAddManualOffset = false)
        {
            // A NaN argument means the shared ReferenceAixsXPosition is used instead.
            var xpos = double.IsNaN(referenceAixsXPosition) ? ReferenceAixsXPosition : referenceAixsXPosition;

            //如果是在曝光台，并且曝光台把曝光平台和对位平台分开，那么从坐标系的原点在以曝光X轴坐标为参考轴的坐标为原点的时候，需要加上曝光基座的坐标差，来得出从平台在以基座X轴为参考轴的坐标值
            if (from == platform.CoordExpose)
            {
                // E.g. base X 100 and reference X 120 give basedelta -20, so the exposure
                // position's X drops by 20 before conversion; converting into the exposure
                // coordinate later adds the reverse +20.
                var basedelta = platform.ExposureBaseAxisXPostion - xpos;
                if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Seprate)
                {
                    fromPosition.X += basedelta;
                }
            }

            /*当前locator相对原始位置偏移量*/
            var currentLocation = platform.LocatorLocation;
            var orignalLocation = platform.LocatorOriginalLocation;
            // Drift of the locator from its original location; e.g. current (10,5) and original
            // (8,5) give (2,0).
            var locatorHasOffset = new PointD(currentLocation.X - orignalLocation.X, currentLocation.Y - orignalLocation.Y);

            PointD r;

            // Forward direction: both the calibration result and the camera drift are taken from
            // the source coordinate.
            if (from.CoordinateType == CoordinateType.Exposure)
            {
                /*曝光到顶部相机补偿vector*/
                var compensate = DMD02TopCamer(from);

                var in_ExposureToAlignment = CalibrationResultHelper.GetResult<AlignmentToExposureCalibrationResult>(p => p.CoordName == from.Name);
                if (in_ExposureToAlignment != null)
                {
                    // basePosition and campos only pick the calibration region; the net shift
                    // leaves campos at fromPosition plus DMD0ToTopCamBaseLocation minus the
                    // original locator location, while the matrix itself is applied to the
                    // unshifted fromPosition.
                    var basePosition = Matrix.CreateDefault().Offset(in_ExposureToAlignment.DMD0ToTopCamBaseLocation).Offset(new VectorD(-currentLocation.X, -currentLocation.Y)).Transform(fromPosition);
                    var campos = basePosition.Offset(locatorHasOffset.X, locatorHasOffset.Y);
                    var transform = Matrix.CreateDefault();
                    if (SystemConfiguration.Instance.Calibmode == CalibMode.Normal)
                    {
                        /*变换到顶部相机的矩阵*/
                        var regionMatrix = in_ExposureToAlignment.Matrixs.FirstOrDefault(p => p.Region.Contains(campos));
                        // A point outside every region uses the region with the nearest center;
                        // this stays null only when the region list is empty, and then the code
                        // drops to the throw or the fallback below.
                        if (regionMatrix == null)
                        {
                            regionMatrix = FindNearestRegion(in_ExposureToAlignment.Matrixs, campos);
                        }
                        if (regionMatrix != null)
                        {
                            transform = regionMatrix.Matrix;

                            // Current DMD-to-camera vector minus the one recorded at calibration,
                            // i.e. the drift since calibration.
                            var offset = compensate - in_ExposureToAlignment.DMD0ToTopCamBaseLocation;
                            r = transform.Transform(fromPosition);

                            // current minus (current - original) is the original locator location,
                            // so with the example above r moves by (8,5).
                            r = r.Offset(currentLocation.X - locatorHasOffset.X,
                                          currentLocation.Y - locatorHasOffset.Y);
                            // After the drift, the manual OffsetX/OffsetY are added in
                            // thousandths, e.g. OffsetX 250 adds 0.25.
                            r = r.Offset(offset.ToPointD());
                            /*手动Offset补偿*/
                            r = r.Offset(platform.OffsetX / 1000d, platform.OffsetY / 1000d);

                            // Undoes the separate-X shift when the target is the exposure
                            // coordinate: r.X gains reference X minus base X.
                            if (to == platform.CoordExpose)
                            {
                                if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Seprate)
                                {
                                    var delt = xpos - platform.ExposureBaseAxisXPostion;
                                    r.X = r.X + delt;
                                }
                            }


                            return r;
                        }
                    }
                    else
                    {
                        // Non-Normal calibration mode applies the single matrix to all positions,
                        // with the same offset steps as the regional case.
                        if (in_ExposureToAlignment.Matrix != null)
                        {
                            transform = in_ExposureToAlignment.Matrix;

                            var offset = compensate - in_ExposureToAlignment.DMD0ToTopCamBaseLocation;
                            r = transform.Transform(fromPosition);

                            r = r.Offset(currentLocation.X - locatorHasOffset.X,
                                          currentLocation.Y - locatorHasOffset.Y);
                            r = r.Offset(offset.ToPointD());
                            /*手动Offset补偿*/
                            r = r.Offset(platform.OffsetX / 1000d, platform.OffsetY / 1000d);

                            if (to == platform.CoordExpose)
                            {
                                if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Seprate)
                                {
                                    var delt = xpos - platform.ExposureBaseAxisXPostion;
                                    r.X = r.X + delt;
                                }
                            }

                            return r;
                        }
                    }
                }

                // Reached when there is no calibration result or no usable matrix. Without
                // NeedAddManualOffset this throws; with it, the position is only shifted by the
                // camera drift, with no matrix and no manual offset.
                if (!NeedAddManualOffset)
                {
                    throw new CoordinateConverterException(0, string.Format("convert coordinate postion error,reason:cannot find coordinate convter calibration result,from:{0},to:{1},fromPos:{2}", from.Name, to.Name, fromPosition));
                }

                var manualMatrix = Matrix.CreateDefault().Offset(compensate);
                r = manualMatrix.Transform(fromPosition);
                if (to == platform.CoordExpose)
                {
                    if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Seprate)
                    {
                        var delt = xpos - platform.ExposureBaseAxisXPostion;
                        r.X = r.X + delt;
                    }
                }
                return r;
            }
            // A bottom A/B coordinate runs on the alignment cameras' axes and converts as they do
            // (AlignmentService.CorrectBledLocation converts its positions to exposure).
            else if (from.CoordinateType == CoordinateType.Alignment || from.CoordinateType == CoordinateType.BottomAAndBotoomB)
            {
                // Reverse direction: the calibration result and drift come from the target
                // coordinate, because the forward branch uses that result to map exposure
                // positions onto alignment positions.
                var compensate = DMD02TopCamer(to);

                var exposureToAlignment = CalibrationResultHelper.GetResult<AlignmentToExposureCalibrationResult>(p => p.CoordName == to.Name);

                if (exposureToAlignment != null)
                {
                    // Together these two shifts subtract the original locator location, the
                    // inverse of the addition in the exposure branch.
                    fromPosition = fromPosition.Offset(-currentLocation.X, -currentLocation.Y);
                    fromPosition = fromPosition.Offset(locatorHasOffset.X, locatorHasOffset.Y);
                    // The camera offset drift and the manual offset the other direction adds are
                    // taken off before the matrix is inverted.
                    var offset = compensate - exposureToAlignment.DMD0ToTopCamBaseLocation;
                    var unshifted = fromPosition.Offset(-offset.X - platform.OffsetX / 1000d, -offset.Y - platform.OffsetY / 1000d);
                    if (SystemConfiguration.Instance.Calibmode == CalibMode.Normal)
                    {
                        // The region is matched with the locator-adjusted fromPosition, not
                        // unshifted, and there is no nearest-region fallback, so a point outside
                        // every region goes to the drift-only fallback below.
                        var findthematrix = exposureToAlignment.Matrixs.FirstOrDefault(p => p.Region.Contains(fromPosition));
                        if (findthematrix != null)
                        {
                            // Inverse of the forward r = M·p + original + drift + manual: here p =
                            // M⁻¹·(position − original − drift − manual).
                            r = findthematrix.Matrix.Invert().Transform(unshifted);
                            if (to == platform.CoordExpose && SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Seprate)
                            {
                                r.X = r.X + xpos - platform.ExposureBaseAxisXPostion;
                            }
                            return r;
                        }
                    }
                    else
                    {
                        var therealmatrix = exposureToAlignment.Matrix;
                        if (therealmatrix != null)
                        {
                            r = therealmatrix.Invert().Transform(unshifted);
                            if (to == platform.CoordExpose && SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Seprate)
                            {
                                r.X = r.X + xpos - platform.ExposureBaseAxisXPostion;
                            }
                            return r;
                        }
                    }
                    // No usable matrix: the locator shift is undone for the fallback below.
                    fromPosition = fromPosition.Offset(currentLocation.X, currentLocation.Y);
                    fromPosition = fromPosition.Offset(-locatorHasOffset.X, -locatorHasOffset.Y);
                }
                // Fallback with no usable matrix: only the inverted camera offset is applied.
                var matrix = Matrix.CreateDefault().Offset(compensate).Invert();
                // Unlike the exposure branch, a missing calibration never throws here; the drift
                // vector is simply subtracted.
                r = matrix.Transform(fromPosition);
                if (to == platform.CoordExpose)
                {
                    var delt = xpos - platform.ExposureBaseAxisXPostion;
                    if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Seprate)
                    {
                        r.X = r.X + delt;
                    }
                }

                return r;
            }
            else throw new CoordinateConverterException(0, string.Format("convert coordinate postion error,reason:cannot find coordinate convter calibration result,from:{0},to:{1}", from.Name, to.Name));
        }
        /// <summary>
        /// X轴参考坐标
        /// </summary>
        public static double ReferenceAixsXPosition
        {
            // Static and shared by every table: it starts at 0 and is written only by MoveExposure
            // and MoveExposure_X1.
            get;
            set;
        }
        #region move
        public static ZennenexHandle MoveExposure(string platformname, PointD point, double scanVelocity = double.NaN)
        {
            // The table is looked up by name before the move handle is started.
            var platform = TableManager.Instance.Tables.FirstOrDefault(c => c.Name == platformname);
            return ZennenexHandle.StartNew(() =>
            {
                // The reference X is written only after WaitDone returns, so a conversion made
                // during the move still sees the previous X.
                platform.CoordExpose.BeginMove(point, scanVelocity).WaitDone();
                ReferenceAixsXPosition = point.X;
            });
        }

        internal static ZennenexHandle MoveExposure(ITableConfiguration platform, PointD point, double scanVelocity = double.NaN)
        {
            return ZennenexHandle.StartNew(() =>
            {
                platform.CoordExpose.BeginMove(point, scanVelocity).WaitDone();
                ReferenceAixsXPosition = point.X;
            });
        }

        internal static ZennenexHandle MoveExposure_X1(ITableConfiguration platform, double dLocation, double scanVelocity = double.NaN)
        {
            return ZennenexHandle.StartNew(() =>
            {
                // Only the X axis moves, and its target becomes the new reference X.
                platform.CoordExpose.X.BeginMoveTo(dLocation).WaitDone();
                ReferenceAixsXPosition = dLocation;
            });
        }

        internal static ZennenexHandle MoveExposure_Y(ITableConfiguration platform, double location)
        {
            return ZennenexHandle.StartNew(() =>
            {
                // Y-only moves, here and on the left alignment coordinate below, leave
                // ReferenceAixsXPosition unchanged.
                platform.CoordExpose.Y.BeginMoveTo(location).WaitDone();
            });
        }

        internal static ZennenexHandle MoveAlignment_Y(ITableConfiguration platform, double location)
        {
            return ZennenexHandle.StartNew(() =>
            {
                platform.CoordAlgnmentLeft.Y.BeginMoveTo(location).WaitDone();
            });
        }
        #endregion move

        /// <summary>
        /// DMD镜心坐标系到顶部相机坐标系相对位移量
        /// </summary>
        /// <param name="coordinate">坐标系</param>
        /// <returns></returns>
        private static VectorD DMD02TopCamer(ICoordinate coordinate)
        {
            // Both lookups must succeed or an exception is thrown. The DMD center result is
            // matched on DLP 0 and the coordinate's bottom camera, and the camera-pair result on
            // the coordinate name and both camera names.
            var dlpcc = CalibrationResultHelper.GetResult<DMDCenterLocationCalibrationResult>(p => p.DlpId == 0 && p.BotCameraName == coordinate.DownCamera.Name);
            if (dlpcc == null)
            {
                throw new Exception("DMD0 位置关系未标定");
            }
            var offset = dlpcc.Offset;
            var topbotcc = CalibrationResultHelper.GetResult<TopCameraLocationCalibrationResult>(p => p.CoordName == coordinate.Name && p.TopCameraName == coordinate.TopCamera.Name && p.BotCameraName == coordinate.DownCamera.Name);
            if (topbotcc == null)
            {
                throw new Exception(string.Format("{0} to {1}位置关系未标定", coordinate.TopCamera.Name, coordinate.DownCamera.Name));
            }
            var topToBottom = topbotcc.TopCamToBotCCD;
            // E.g. a DMD0 offset of (5,2) and a top-to-bottom vector of (3,1) give (2,1).
            return offset - topToBottom;
        }

        private static AlignmentToExposureCalibrationResult.AlignmentToExposure FindNearestRegion(System.Collections.Generic.List<AlignmentToExposureCalibrationResult.AlignmentToExposure> regions, PointD p)
        {
            var nearestI = -1;
            var nearstCenterDistance = double.MaxValue;
            for (int i = 0; i < regions.Count; i++)
            {
                var ele = regions[i];
                var distance = ele.Region.Center.GetDistance(p);
                // Only a strictly greater distance keeps the earlier choice, so ties go to the
                // later index; e.g. distances 5, 3, 3 pick index 2. An empty list returns null.
                nearestI = distance > nearstCenterDistance ? nearestI : i;
                nearstCenterDistance = Math.Min(distance, nearstCenterDistance);
            }

            return nearestI < 0 ? null : regions[nearestI];
        }
    }
}
