/*
 * Checks the machine's coordinates and cameras before exposure, writes job parameters to the
 * platform log, and builds a default offset matrix for each local exposure region. CoorCameraCheck
 * stops at the first unmet requirement: it raises an emergency-stop alarm with manual release,
 * logs the error and throws an ExposureWorkflowException. When every requirement is met, it stores
 * the coordinates for the platform in ZennenexContext. CalculateDefaultCam2WorldMatrices reads the
 * job, layer, partitions and marks from JobProviderService, picks a bottom-left reference mark
 * when alignment is needed, and stores one matrix per region rectangle with
 * ZennenexContext.SetDefaultMatrices.
 */
using System;
using System.Linq;
using System.Resources;
using System.Xml.Serialization;
using Zennenex.CalibrationLib;
using Zennenex.CalibrationLib.CameraStageAngleCalibration;
using Zennenex.Cam.Common;
using Zennenex.Cam.Common.Configuration;
using Zennenex.CommonUI;
using Zennenex.Database;
using Zennenex.Entities;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.ExposureMachine;
using Zennenex.Kernal.Flow;
using Zennenex.Kernal.Framework;
using Zennenex.Kernal.Mark;
using Zennenex.Kernal.MotionCard;
using Zennenex.Kernal.Utity;
using Zennenex.Localization;
using Zennenex.MachineVision.Computing;
using Zennenex.MsgQueue;
using Zennenex.Plugin.Common;
using Zennenex.Plugin.Common.Plugins.Camera;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;
using Zennenex.Product.Scan;
using Zennenex.Product.WorkFlow;
using Zennenex.Services.Configuration;
using Zennenex.Services.Exceptions;
using Zennenex.Services.Job;
using Zennenex.Services.Resources;

namespace Zennenex.Services.Workflow
{
    public partial class PrintWorkflow : ServiceBase
    {
        void CoorCameraCheck(ITableConfiguration platform)
        {
            // Takes a snapshot list so every later check and the final filter work on the same set
            // of coordinates.
            var coordinates = CoorManager.Instance.Coordinates.ToList();
            var needAlignment = JobProviderService.Instance.NeedAlignment;
            var alignmentCoordinates =  coordinates.Where(c=>c.CoordinateType == CoordinateType.Alignment).ToList(); 
            if (needAlignment)
            {
               
                // The alignment checks run in a fixed order (coordinates exist, both cameras set,
                // top camera lit, calibration present, calibration per coordinate), and each
                // failure has its own alarm code from 7006 to 7009.
                if (alignmentCoordinates.Count<1)
                {
                    var ex = RX.GetString("ZENNENEX_SERVICE_NO_VALID_ALIGNMENT_COORDINATE");
                    RaiseAlarm(7006, ex, Zennenex.Product.Alarm.AlarmLevel.EmergencyStop,
                        Zennenex.Product.Alarm.AlarmRelease.Manual);
                    var exception = new ExposureWorkflowException(102,ex);
                    Error(platform.Name,ex,exception);
                    throw exception;
                }

                // Rejecting coordinates with a missing camera here lets the later lambdas read
                // TopCamera.Name and TopCamera.Lightings without further null checks.
                var nullCameraCoors= alignmentCoordinates.Where(c => c.TopCamera==null || c.DownCamera ==null).ToList();
                if (nullCameraCoors.Any())
                {
                    // Joins the coordinate names with ';' and trims the trailing separator, so
                    // coordinates A and B give "A;B".
                    var names = nullCameraCoors.Aggregate(string.Empty, (s, c) => s + $"{c.Name};").TrimEnd(';');
                    var ex = RX.GetString("ZENNENEX_SERVICE_NO_VALID_CAMERA_IN_ALIGNMENT_COORDINATE", names);
                    RaiseAlarm(7007, ex, Zennenex.Product.Alarm.AlarmLevel.EmergencyStop,
                        Zennenex.Product.Alarm.AlarmRelease.Manual);
                    var exception = new ExposureWorkflowException(103,ex);
                    Error(platform.Name,ex,exception);
                    throw exception;
                }
                
                // Only the top camera's lightings are checked; the down camera is required to
                // exist but not to have lighting.
                var noLightingValidCameras = alignmentCoordinates.Select(c => c.TopCamera).Where(c => !c.Lightings.Any()).ToList();
                if (noLightingValidCameras.Any())
                {
                    var names = noLightingValidCameras.Aggregate(string.Empty, (s,c)=>s+ $"{c.Name};").TrimEnd(';');
                    var ex= RX.GetString("ZENNENEX_SERVICE_NO_VALID_LIGHTING_IN_CAMERA", names);
                    RaiseAlarm(7008, ex, Zennenex.Product.Alarm.AlarmLevel.EmergencyStop,
                        Zennenex.Product.Alarm.AlarmRelease.Manual);
                    var exception = new ExposureWorkflowException(104,ex);
                    Error(platform.Name,ex,exception);
                    throw exception;
                }
                

                var cameraCalibrations = CalibrationResultHelper.GetResults<CameraStageAngleCalibrationResult>(
                    null, true);
                // With no calibration results at all, the message lists the top-camera name of
                // every alignment coordinate, comma separated.
                if (!cameraCalibrations.Any())
                { 
                    var message= RX.GetString("ZENNENEX_SERVICE_NO_VALID_CAMERA_LENS_CALIBRATION_RESULT",  alignmentCoordinates.Select(c => c.TopCamera).Aggregate(string.Empty,(s, c) => $"{s}{c.Name},").TrimEnd(','));
                    RaiseAlarm(7009, message, Zennenex.Product.Alarm.AlarmLevel.EmergencyStop,
                        Zennenex.Product.Alarm.AlarmRelease.Manual);
                    Error(platform.Name,message);
                    throw new ExposureWorkflowException(104, message);
                }

                // The log text starts with the localized heading and then adds each result's own
                // text, camera name, coordinate name, lens ratio to five decimals and matrix,
                // separated by ';'.
                Dump(platform.Name, cameraCalibrations.Aggregate(RX.GetString("ZENNENEX_CAMERA_CALIBRATION_RESULTS"), (s,c ) => $"{s}{c}Camera name:{c.CameraName},coordinate:{c.CoordName},lens ratio:{c.LensRatio:F5},matrix:{c.TransformMatrix};").TrimEnd(';'));

                // A calibration matches a coordinate only when both its camera name equals the top
                // camera's name and its coordinate name equals the coordinate's name. If several
                // results match, the first one wins.
                var resultsDictionary = alignmentCoordinates.ToDictionary(coordinate => coordinate, coordinate => cameraCalibrations.FirstOrDefault(r =>
                        r.CameraName == coordinate.TopCamera.Name && r.CoordName == coordinate.Name));

                // Any alignment coordinate left without a match fails the check, and the message
                // names each one as "coordinate-camera".
                var noCameraCalibration = resultsDictionary.Where(d => d.Value == null);
                if (noCameraCalibration.Any())
                {
                    var message = RX.GetString("ZENNENEX_SERVICE_NO_VALID_CAMERA_LENS_CALIBRATION_RESULT",noCameraCalibration.Aggregate(string.Empty, (s,d)=>$"{s}{d.Key.Name}-{d.Key.TopCamera.Name};").TrimEnd(';'));
                    RaiseAlarm(7009, message, Zennenex.Product.Alarm.AlarmLevel.EmergencyStop,
                        Zennenex.Product.Alarm.AlarmRelease.Manual);
                    Error(platform.Name, message);
                    throw new ExposureWorkflowException(104, message);
                }
            }
            
            // All returns true on an empty list, so this alarm also fires when there are no
            // coordinates at all, whether or not alignment is needed.
            if(coordinates.All(c=>c.CoordinateType!=CoordinateType.Exposure))
            {
                var ex = RX.GetString("ZENNENEX_SERVICE_NO_VALID_EXPOSURE_COORDINATE");
                RaiseAlarm(7010, ex, Zennenex.Product.Alarm.AlarmLevel.EmergencyStop,
                    Zennenex.Product.Alarm.AlarmRelease.Manual);
                var exception = new ExposureWorkflowException(103,ex);
                Error(platform.Name,ex,exception);
                throw exception;
               
            }
            
            // Only coordinates whose PlatformName contains this platform's name are kept for the
            // platform.
            ZennenexContext.SetCoordinate(platform.Name,coordinates.Where(c=>c.PlatformName.Contains(platform.Name)));
        }

        /// <summary>
        /// Writes the job, layer, geometry, format, resist, registration and mark parameters for
        /// one platform and layer side to that platform's dump log, one labelled entry per group.
        /// </summary>
        void DumpInfo(string platformName,LayerSide currentWorkLayerSide)
        {
            var platform = TableManager.Instance.Tables.FirstOrDefault(c=>c.Name==platformName);
            var jobInfo = JobProviderService.Instance.CurrentJob;
            var layer = JobProviderService.Instance.Layers[currentWorkLayerSide];
            var geomInfo = JobProviderService.Instance.Geoms[layer];

            // Marks are logged for registration jobs, or when the platform's current side is the
            // bottom. The marks themselves are looked up for the side passed in.
            if (JobProviderService.Instance.CurrentJob.JobType == JobType.Registration || platform.CurrentLayserSide == LayerSide.Bottom)
            {
                var marks = JobProviderService.Instance.Marks[platform][currentWorkLayerSide];
                if(marks!=null) Dump(platformName, RX.GetString("ZENNENEX_SERVICE_EXPOSURE_MARKN_INFO"), marks.Aggregate(string.Empty, (s, m) => s + m + ";"));
            }
            
            Dump(platformName, RX.GetString("ZENNENEX_SERVICE_CURRENT_WORK_LAYER_SIDE"),EnumHelper.GetDescription( currentWorkLayerSide));
            Dump(platformName, RX.GetString("ZENNENEX_SERVICE_EXPOSURE_JOB_INFO"),jobInfo);
            Dump(platformName, RX.GetString("ZENNENEX_SERVICE_EXPOSURE_LAYER_INFO"),layer);
            Dump(platformName, RX.GetString("ZENNENEX_SERVICE_EXPOSURE_GEOMS_INFO"),geomInfo);
            Dump(platformName, RX.GetString("ZENNENEX_SERVICE_EXPOSURE_FORMAT_INFO"), $"Width:{jobInfo.FormatWidth},Height:{jobInfo.FormatHeight:F2}mm,MarkRealX:{jobInfo.MarkRealX:F2}mm,MarkRealY:{jobInfo.MarkRealY:F2}mm,HorizontalMode:{EnumHelper.GetDescription(jobInfo.FormatHorizontalMode)},VerticalMode:{EnumHelper.GetDescription(jobInfo.FormatVerticalMode)}");
            Dump(platformName,RX.GetString("ZENNENEX_SERVICE_EXPOSURE_RESIST_INFO"), $"Dosage:{jobInfo.ResistDosage} mJ,BledTime:{jobInfo.ResistBledSpan} s,Polarity:{EnumHelper.GetDescription(jobInfo.ResistPolarity)},Compensate:{jobInfo.ResistCompensate} um");
            Dump(platformName,RX.GetString("ZENNENEX_SERVICE_EXPOSURE_REGISTRATION_INFO"), $"Alignment:{EnumHelper.GetDescription(jobInfo.RegistrationAlignmentType)},FLip:{EnumHelper.GetDescription(jobInfo.RegistrationFlipType)},JE:{jobInfo.RegistrationJE:F2} um,PE:{jobInfo.RegistrationPE:F2} um,Scale:[{jobInfo.RegistrationScaleX:F5},{jobInfo.RegistrationScaleY:F5}],Scale Offset:[{jobInfo.RegistrationOffsetX:F2},{jobInfo.RegistrationOffsetY:F2}],ScaleMode:{EnumHelper.GetDescription(jobInfo.RegistrationScaleMode)}");
            Dump(platformName,RX.GetString("ZENNENEX_SERVICE_EXPOSURE_MARKPARAMETER_INFO"), $"Backgroud:{EnumHelper.GetDescription((BackGround)jobInfo.MarkBackGround)},Roundness:{jobInfo.Score},Threshold:{jobInfo.MarkThreshold},Canny:{jobInfo.EdgeStrength}");
            Dump(platformName,RX.GetString("ZENNENEX_SERVICE_EXPOSURE_LOCAL_REGIONS_INFO"),JobProviderService.Instance.LocalRegions.Aggregate(string.Empty, (s,r)=>s+r+";"));
        }
        
        /// <summary>
        /// Builds a default offset matrix for each local region of the current layer. For aligned
        /// registration jobs the matrix is relative to a bottom-left reference mark; otherwise it
        /// is relative to the geometry bounds.
        /// </summary>
        void CalculateDefaultCam2WorldMatrices(ITableConfiguration platform)
        {
            var localRegions= JobProviderService.Instance.LocalRegions;
            var jobInfo= JobProviderService.Instance.CurrentJob;
            var layer= JobProviderService.Instance.Layers[platform.CurrentLayserSide];
            var geomsRect= JobProviderService.Instance.Geoms[layer].GetRect();
            // tm stays at (0,0) unless the alignment block below picks a reference mark.
            PointD tm = default(PointD);
            var markReal = new PointD(jobInfo.MarkRealX, jobInfo.MarkRealY);
            // Scales X by -1 about (FormatWidth/2, 0), mirroring across the format's vertical
            // centre line. With FormatWidth 600, x=100 maps to 500.
            var scaler= Matrix.CreateDefault().Scale(-1,1,JobProviderService.Instance.CurrentJob.FormatWidth/2,0);
            // Mirroring is needed only on the bottom side when the two sides do not share marks.
            var needFlip = platform.CurrentLayserSide == LayerSide.Bottom &&
                           !JobProviderService.Instance.CurrentJob.IsMarksShared;

            if (JobProviderService.Instance.NeedAlignment &&
                (JobProviderService.Instance.CurrentJob.JobType==JobType.Registration || platform.CurrentLayserSide==LayerSide.Bottom))// 配准，底板反转面
            {
                var regions = JobProviderService.Instance.Partitions[platform.CurrentLayserSide].ToList();
                var regionBottomLeft = regions.First();
                var bottomLeftRect = regionBottomLeft.R.Copy();
                if (needFlip) bottomLeftRect = scaler.Transform(bottomLeftRect);
                // Keeps the region whose bottom-left corner has the smallest X+Y sum. With the
                // current corner at (10,10) and a candidate at (5,12), cv=(-5,2) sums to -3, so
                // the candidate wins. On a tie the earlier region stays.
                for (int i = 1; i < regions.Count(); i++)
                {
                    var candidateRect = regions[i].R.Copy();
                    // Every candidate is compared with the corner of the region picked so far,
                    // mirrored the same way when needFlip is set, so regions on the back side are
                    // compared in their mirrored positions.
                    if (needFlip) candidateRect = scaler.Transform(candidateRect);
                    var cv = candidateRect.BottomLeft - bottomLeftRect.BottomLeft;
                    if (cv.X + cv.Y < 0)
                    {
                        regionBottomLeft = regions[i];
                        bottomLeftRect = candidateRect;
                    }
                }
                var allMarksinfo =JobProviderService.Instance.Marks[platform][platform.CurrentLayserSide];
                if (JobProviderService.Instance.CurrentJob.JobType==JobType.Registration)
                    allMarksinfo = allMarksinfo.Where(c => regionBottomLeft.No == c.SplitAreaNum-1);
                var cx = 0d;
                var cy = 0d;
                // The centre is the midpoint of the outermost marks, so marks with X from 10 to 90
                // give cx=50. With fewer than two marks, the centre stays at (0,0).
                if (allMarksinfo.Count() > 1)
                {
                    cx = (allMarksinfo.Max(c => c.CenterX) + allMarksinfo.Min(c => c.CenterX))/2;
                    cy= (allMarksinfo.Max(c => c.CenterY) + allMarksinfo.Min(c => c.CenterY))/2;
                }
                
                var flipMatrix = Matrix.CreateDefault();
                if (platform.CurrentLayserSide == LayerSide.Bottom)
                {
                    if (JobProviderService.Instance.CurrentJob.RegistrationFlipType == FlipType.Horizontal)
                    {
                        if (needFlip)
                        {
                            // Mirrors mark X about the mark centre cx, and takes the mark's real
                            // position from the bottom-side values, measured from the opposite
                            // format edge.
                            flipMatrix = flipMatrix.Scale(-1, 1, cx, 0);
                            markReal=new PointD(JobProviderService.Instance.CurrentJob.FormatWidth - jobInfo.MarkRealX_B, jobInfo.MarkRealY_B);
                        }

                    }
                    else if (JobProviderService.Instance.CurrentJob.RegistrationFlipType == FlipType.Vertical)
                        flipMatrix = flipMatrix.Scale(1, -1, 0, jobInfo.FormatHeight/2);
                }

                // Marks are tested at their flipped positions, but the unflipped centre of the
                // first match becomes tm. Lithography needs only X left of the centre; other job
                // types need X and Y both below the centre.
                var markinfo = allMarksinfo.Where(c =>
                {
                    var p = flipMatrix.Transform(new PointD(c.CenterX, c.CenterY));
                    if (JobProviderService.Instance.CurrentJob.JobType == JobType.Lithography)
                    {
                        if ( p.X < cx ) return true;;
                    }
                    else
                    {
                        if (p.X < cx && p.Y < cy) return true;
                    }

                    return false;
                }).FirstOrDefault();
                // Throws AlignmentServiceException when no mark lies in the bottom-left part.
                if (markinfo == null) throw new AlignmentServiceException(0,$"没有靶点存在于左下角");
                tm= new PointD(markinfo.CenterX, markinfo.CenterY);
            }

            

            // Keyed by each region's rectangle, so two regions with equal rectangles would make
            // ToDictionary throw.
            var result= localRegions.ToDictionary(r => r.R, r =>
            {
                var rect = r.R;
                // The reference point is the rectangle's left and bottom edge by default. Center
                // modes switch each axis to the centre of both the region and the geometry bounds.
                var localX = rect.Left;
                var localY = rect.Bottom;
                var geomX = geomsRect.Left;
                var geomY = geomsRect.Bottom;
                
                if (jobInfo.FormatHorizontalMode == HorizontalMode.Center)
                {
                    localX = rect.Center.X;
                    geomX = geomsRect.Center.X;
                }
                
                if (jobInfo.FormatVerticalMode == VerticalMode.Center)
                {
                    localY = rect.Center.Y;
                    geomY = geomsRect.Center.Y;
                }

                // Aligned registration jobs offset by region point plus real mark position minus
                // the reference mark: localX 20, markReal.X 5 and tm.X 15 give 10.
                if (JobProviderService.Instance.NeedAlignment && JobProviderService.Instance.CurrentJob.JobType==JobType.Registration)
                    return Matrix.CreateDefault().Offset(localX + markReal.X- tm.X, localY + markReal.Y - tm.Y);
                else
                {
                    //归一化后的对位标靶相对于其所在曝光区域的位置，正好和归一化后的正常负片的相对坐标系一致
                    var mark2RegionMatrix=Matrix.CreateDefault().Offset(localX - geomX + jobInfo.MarkRealX, localY - geomY + jobInfo.MarkRealY);
                    // Here the offset is the region's position relative to the geometry bounds
                    // plus the top-side MarkRealX/Y. For example, local 120, geometry 100 and
                    // MarkRealX 5 give 25.
                    return mark2RegionMatrix;
                } 
            });

            ZennenexContext.SetDefaultMatrices(platform.Name,result);
        }
    }
}
