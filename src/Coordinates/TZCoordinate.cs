/*
 * Models a motion coordinate system that binds named X, Y and Z axes and two cameras, looked up
 * among running plugins, to a set of compensation flags, and converts positions between ideal and
 * real coordinates. Moves, trigger setup and position reads each call MotionMappingCheck first.
 * Under a lock, that check loads or unloads per-axis 1D error tables and a 2D mapping script on
 * every running motion controller, as CompensateType selects. Ideal targets pass through
 * Ideal2Real before they reach the axes, and command positions come back through Real2Ideal. The
 * trigger methods convert positions into drive units and pass them to a sync-trigger or
 * pulse-trigger plugin.
 */
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product.Plugin;
using System;
using System.Collections.Generic;
using Zennenex.Product;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Thread;
using System.Linq;
using Zennenex.Plugin.Common.Plugins.Camera;
using Newtonsoft.Json;
using Zennenex.Localization.AttributeLocalization;
using Zennenex.Product.PropertyGridEditorConverters;
using System.ComponentModel;
using Zennenex.CalibrationLib.AxisStraightnessCalibration;
using Zennenex.MachineVision;
using Zennenex.Calibration;
using Zennenex.Product.Configuration;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Utity;
using Zennenex.Entities.ZennenexExposure;
using System.Threading.Tasks;
using System.IO;
using System.Text;

namespace Zennenex.Services.Coordinates
{
    /// <summary>
    /// Only members marked JsonProperty are serialized, so the lazily resolved axes, cameras,
    /// mapping state and CompensateType are not saved with the configuration.
    /// </summary>
    [JsonObject(Id = "TZ-coordinate", MemberSerialization = MemberSerialization.OptIn)]
    public class TZCoordinate : ICoordinate
    {
        /// <summary>
        /// A fresh GUID is generated on construction, and deserialization overwrites it with the
        /// stored id.
        /// </summary>
        [JsonProperty("id")]
        [Browsable(false)]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [JsonProperty("name")]
        [RTDisplayName("ZENNENEX_COORDINATE_NAME")]
        public string Name { get; set; }

        [JsonProperty("platformname")]
        [RTDisplayName("ZENNENEX_PLATFORM_PLATFORMNAME_NAME")]
        [TypeConverter(typeof(TableNameConvert))]
        public string PlatformName { get; set; }

        [JsonProperty("enable")]
        [RTDisplayName("ZENNENEX_COORDINATE_ENABLE")]
        public bool Enable { get; set; } = true;

        [JsonProperty("topcamera-name")]
        [RTDisplayName("ZENNENEX_COORDINATE_TOPCAMERANAME")]
        [TypeConverter(typeof(CameraNameConvert))]
        public string TopCameraName { get; set; }

        [JsonProperty("downcamera-name")]
        [RTDisplayName("ZENNENEX_COORDINATE_DOWNCAMERANAME")]
        [TypeConverter(typeof(CameraNameConvert))]
        public string DownCameraName { get; set; }

        [JsonProperty("coordinate-type")]
        [TypeConverter(typeof(PropertyGridEnumTypeConverter))]
        [RTDisplayName("ZENNENEX_COORDINATE_COORDINATETYPE")]
        public CoordinateType CoordinateType { get; set; }

        /// <summary>
        /// Queried again on every access, with no caching, so it follows the camera plugin's
        /// running state. It is null when no running camera has this name.
        /// </summary>
        [Browsable(false)]
        public ICamera TopCamera => PluginHelper.QueryPlugin<ICamera>(this.TopCameraName, FilterAddonState.Running);

        /// <summary>
        /// Searches the axes of all running motion controllers for an ordinal, case-sensitive match
        /// on XAxisName and caches the first hit. A null result is not cached, so the lookup is
        /// retried on the next access. Changing XAxisName after a hit does not refresh the cached
        /// axis.
        /// </summary>
        [Browsable(false)]
        public IAxis X => _x ??= PluginHelper.QueryPlugins<IMotionController>(FilterAddonState.Running).SelectMany(c => c.Axes).FirstOrDefault(a => string.CompareOrdinal(XAxisName, a.Name) == 0);

        [JsonProperty("axis-x")]
        [TypeConverter(typeof(AxesNameConvert))]
        [RTDisplayName("ZENNENEX_PLATFORM_EXPOSURE_BASE_AXIS_X")]
        public string XAxisName { get; set; }

        /// <summary>
        /// Resolved and cached in the same way as X, using YAxisName.
        /// </summary>
        [Browsable(false)]
        public IAxis Y => _y ??= PluginHelper.QueryPlugins<IMotionController>(FilterAddonState.Running).SelectMany(c => c.Axes).FirstOrDefault(a => string.CompareOrdinal(YAxisName, a.Name) == 0);

        [JsonProperty("axis-y")]
        [TypeConverter(typeof(AxesNameConvert))]
        [RTDisplayName("ZENNENEX_PLATFORM_EXPOSURE_BASE_AXIS_Y")]
        public string YAxisName { get; set; }

        /// <summary>
        /// Resolved and cached in the same way as X, using ZAxisName.
        /// </summary>
        [Browsable(false)]
        public IAxis Z => _z ??= PluginHelper.QueryPlugins<IMotionController>(FilterAddonState.Running).SelectMany(c => c.Axes).FirstOrDefault(a => string.CompareOrdinal(ZAxisName, a.Name) == 0);

        [JsonProperty("axis-z")]
        [TypeConverter(typeof(AxesNameConvert))]
        [RTDisplayName("ZENNENEX_PLATFORM_EXPOSURE_BASE_AXIS_Z")]
        public string ZAxisName { get; set; }

        [Browsable(false)]
        public ICamera DownCamera => PluginHelper.QueryPlugin<ICamera>(this.DownCameraName, FilterAddonState.Running);

        /// <summary>
        /// Tracks whether the 2D mapping script has been sent. RunMapping and UnloadMapping change
        /// it, and SetTrigger reads it to decide whether the trigger plugin should remap the
        /// endpoints.
        /// </summary>
        private MappingStatus _mapping2DStatus = MappingStatus.None;
        /// <summary>
        /// Tracks the 1D table state for the coordinate as a whole. Per-axis progress is held in
        /// each axis's Has1DMapping flag.
        /// </summary>
        private MappingStatus _mapping1DStatus = MappingStatus.None;

        private IAxis _x;
        private IAxis _y;
        private IAxis _z;

        /// <summary>
        /// The default flags turn on both dynamic_1D and nonoperation, so the first
        /// MotionMappingCheck tries to load the 1D tables and the 2D mapping. SetCompensateType is
        /// the only place that changes the value.
        /// </summary>
        [Browsable(false)]
        public CompensateType CompensateType { get; private set; } = CompensateType.flatness_y |
                                                                     CompensateType.scale_x | CompensateType.plat |
                                                                     CompensateType.nonoperation | CompensateType.dynamic_1D | CompensateType.moving;
        /// <summary>
        /// Passes velocity on unchanged, so NaN reaches each controller's BeginMove when no
        /// velocity is given.
        /// </summary>
        public ZennenexHandle BeginMove(PointD point, double velocity = double.NaN)
        {
            return BeginMove(point.X, point.Y, velocity);
        }

        /// <summary>
        /// Moves a single axis while keeping the other planar coordinate at its current ideal
        /// value, so the compensation is computed for the real point the platform will reach.
        /// </summary>
        public ZennenexHandle BeginMove(AxisType axis, double pos)
        {
            // Z goes straight to the axis with no ideal-to-real conversion and no mapping check.
            if (axis == AxisType.Z)
                return Z.BeginMoveTo(pos);

            // Reads the current command position as ideal coordinates. The pair is then converted
            // together, because compensation for one axis can depend on the other.
            GetIdealPos(out var ix, out var iy);
            if (axis == AxisType.X)
            {
                // Only the converted X is used; the converted Y is discarded, so Y does not move.
                Ideal2Real(ref pos, ref iy);
                return X.BeginMoveTo(pos);
            }
            else
            {
                Ideal2Real(ref ix, ref pos);
                return Y.BeginMoveTo(pos);
            }
        }

        /// <summary>
        /// Converts the ideal target, then groups the two axis targets by motion controller and
        /// issues one BeginMove per controller. When X and Y share a controller, a single call
        /// moves both axes together. If X and Y resolve to the same axis, ToDictionary throws on
        /// the duplicate key.
        /// </summary>
        public ZennenexHandle BeginMove(double x, double y, double velocity = double.NaN)
        {
            Ideal2Real(ref x, ref y);

            var datas = new[] { new g<IAxis, double>(X, x), new g<IAxis, double>(Y, y) };
            var group = datas.GroupBy(a => a.Axis.MotionController);
            var handles = new List<ZennenexHandle>();
            foreach (var g in group)
            {
                var ps = g.ToDictionary(c => c.Axis, c => c.Pos);
                handles.Add(g.Key.BeginMove(ps, velocity));
            }
            // The returned handle wraps every per-controller handle under this coordinate's name,
            // so callers can wait on the whole move as one handle.
            ZennenexHandle handle = new WaitHandleCollection(this.Name, handles);
            return handle;
        }

        /// <summary>
        /// Applies the new flags at once, so 1D tables and the 2D mapping are loaded or unloaded
        /// before the call returns.
        /// </summary>
        public void SetCompensateType(CompensateType compensateType)
        {
            this.CompensateType = compensateType;

            MotionMappingCheck();
        }

        /// <summary>
        /// Runs before each conversion and trigger setup so that the controller state matches
        /// CompensateType. Every pass holds the lock on this instance. Monitor locks are
        /// re-entrant, so the inner lock below does not block. Parallel callers of Ideal2Real are
        /// serialized here.
        /// </summary>
        private void MotionMappingCheck()
        {
            lock (this)
            {
                if (this.CompensateType.HasFlag(CompensateType.dynamic_1D))
                {
                    // Run1DMapping skips any axis already flagged Has1DMapping, so repeated checks
                    // do not repeat the homing move.
                    Run1DMapping();
                }
                else
                {
                    this.UnLoad1DMapping();
                }

                //2D映射辐射面补偿
                if (this.CompensateType.HasFlag(CompensateType.nonoperation))
                {
                    lock (this)
                    {
                        this.RunMapping();
                    }
                }
                else
                {
                    this.UnloadMapping();
                }
            }
        }

        /// <summary>
        /// Applies the steps in the reverse order of Ideal2Real: VI compensation first, then
        /// straightness, then orthogonality. This keeps the two methods inverse to each other.
        /// </summary>
        private void Real2Ideal(ref double x, ref double y)
        {
            if (SystemConfiguration.Instance.Calibmode == CalibMode.VI) // VI使用新的补偿方式
            {
                if (CompensateType.HasFlag(CompensateType.moving))
                {
                    VIcalibcompensate.GetVIcalibcompensate(this.Name, ref x, ref y);
                }
            }

            CompensateStraightness(ref x, ref y);
            CompensateOrthogonality(ref x, ref y);
        }

        private void CompensateScale(ref double x, ref double y)
        {

        }
        private void CompensateLinearity(ref double x, ref double y)
        { }

        /// <summary>
        /// Defers to RunMapping, which returns early once its status is set, so calling it more
        /// than once does not resend the script.
        /// </summary>
        private void CompensateMapping(ref double x, ref double y)
        {
            if (this.CompensateType.HasFlag(CompensateType.nonoperation))
                RunMapping();
        }

        /// <summary>平台的垂直度补偿</summary>
        private void CompensateOrthogonality(ref double x, ref double y)
        { }

        /// <summary>平台的直线度补偿</summary>
        private void CompensateStraightness(ref double x, ref double y)
        { }

        /// <summary>
        /// The mapping check runs first so that the controller-side tables are in place before real
        /// targets are produced. The decompensation steps mirror Real2Ideal in reverse order.
        /// </summary>
        private void Ideal2Real(ref double x, ref double y)
        {
            this.MotionMappingCheck();

            DecompensateOrthogonality(ref x, ref y);
            DecompensateStraightness(ref x, ref y);
            if (SystemConfiguration.Instance.Calibmode == CalibMode.VI) // VI使用新的补偿方式
            {
                if (CompensateType.HasFlag(CompensateType.moving))
                {
                    VIcalibcompensate.RemoveVIcalibcompensate(this.Name, ref x, ref y);
                }
            }
        }

        /// <summary>
        /// 设置triggerMode为Single,传入ideals时,需对应每一个ideal.
        /// 设置triggerMode为mult时,按Distance插值和判定值点边界进行多点触发.
        /// </summary>
        public int SetTrigger(AxisType axisType, double pulseOnTimeMs, double pulseTotalTimeMs, PointD start, PointD end, double triggerDistance,TriggerMode triggerMode = TriggerMode.Single, int zoneID = 0)
        {
            // On the sync-trigger path the converted positions are not used, but the check still
            // keeps the controller mapping state current.
            this.MotionMappingCheck();

            // The axis starts as Y, so every AxisType other than X, Z included, triggers on the Y
            // axis.
            var axis = this.Y;
            switch (axisType)
            {
                case AxisType.X:
                    axis = this.X;
                    break;
                case AxisType.Y:
                    axis = this.Y;
                    break;
            }

            var pluginSyncTrigger = PluginHelper.QueryPlugin<IpluginSyncTrigger>(FilterAddonState.Running);
            if (pluginSyncTrigger != null)
            {
                // 不需要IdealToReal，硬件直接计算
                var startPos = start.GetPostion(axisType);
                var endPos = end.GetPostion(axisType);
                pluginSyncTrigger.SetTrigger(axis, pulseOnTimeMs, pulseTotalTimeMs, startPos, endPos, triggerDistance, triggerMode == TriggerMode.Single);
                // Returns the whole number of trigger spacings between the endpoints along the
                // axis. For example, start 0, end 10 and triggerDistance 2 give 5.
                return (int)Math.Floor(Math.Abs(endPos - startPos) / triggerDistance);
            }

            // From here on the pulse-trigger plugin is dereferenced without a null check, so a
            // running IPulseTrigger is required when no sync trigger exists.
            var pluginTrigger = PluginHelper.QueryPlugin<IPulseTrigger>(FilterAddonState.Running);
            if (triggerMode == TriggerMode.Single || triggerMode == TriggerMode.Mult)
            {
                var startReal = this.Ideal2Real(start);
                var endReal = this.Ideal2Real(end);

                // When the 2D mapping is loaded, the endpoints are converted to drive units with
                // C2D. The trigger plugin maps them for the zone, and D2C converts the result
                // back, so the trigger window follows the controller's mapped positions.
                if (this._mapping2DStatus == MappingStatus.Loaded_Mapping1)
                {
                    var startPositions = new PointD(X.C2D(startReal.X, true), Y.C2D(startReal.Y, true));
                    var endPositions = new PointD(X.C2D(endReal.X, true), Y.C2D(endReal.Y, true));
                    var d = pluginTrigger.GetRPositions(zoneID, new[] { startPositions, endPositions })
                        .Select(p => new PointD(X.D2C(p.X), Y.D2C(p.Y)))
                        .ToArray();
                    startReal = d[0];
                    endReal = d[1];
                }

                Log.Info(this, "ideal start:" + start);
                Log.Info(this, "ideal end:" + end);
                Log.Info(this, "real start:" + startReal);
                Log.Info(this, "real end:" + endReal);

                var s = startReal.GetPostion(axisType);
                var e = endReal.GetPostion(axisType);

                pluginTrigger.SetTrigger(axis, pulseOnTimeMs, pulseTotalTimeMs, s, e, triggerDistance, triggerMode == TriggerMode.Single);
                return (int)Math.Floor(Math.Abs(e - s) / triggerDistance);
            }
            else
            {
                // Random trigger mode produces at most count_cc250 + 1 ideal points. Each point is
                // spaced by a whole multiple muilt of triggerDistance, chosen so the points cover
                // the distance within that limit.
                var count_cc250 = 512;
                var distance = end.GetDistance(start);
                // The sign of triggerDistance follows the direction of travel along the trigger
                // axis, because the points below are stepped along it and the loop exits on it.
                if (start.GetPostion(axisType) > end.GetPostion(axisType))
                    triggerDistance = -Math.Abs(triggerDistance);
                else
                    triggerDistance = Math.Abs(triggerDistance);
                // Example: a 100 span on X, assuming GetDistance returns 100, and triggerDistance
                // 0.1. Then tdis = 100/511 ≈ 0.196 and muilt = ceil(1.96) = 2, so tdis becomes
                // 0.2. The points fall at 0, 0.2 and so on up to 100: 501 points, with the loop
                // breaking at triggerCount 500. The method then returns 500 × 2 = 1000.
                var tdis = distance / (count_cc250 - 1);

                // When the trigger spacing is already wider than span/511, the spacing is kept as
                // is and muilt comes out as 1.
                if (tdis < Math.Abs(triggerDistance)) tdis = Math.Abs(triggerDistance);

                var muilt = (int)Math.Ceiling(tdis / Math.Abs(triggerDistance));
                if (muilt < 1) muilt = 1;

                // tdis takes the sign of triggerDistance here, so the offsets run toward the end.
                tdis = muilt * triggerDistance;

                var idealPositions = new List<PointD>();
                int triggerCount;
                // The bound is inclusive, so the list can hold count_cc250 + 1 points. If the end
                // is never reached, the loop ends with triggerCount equal to count_cc250 + 1.
                for (triggerCount = 0; triggerCount <= count_cc250; triggerCount++)
                {
                    var pos = axisType == AxisType.X ? start.Offset(tdis * triggerCount, 0) : start.Offset(0, tdis * triggerCount);
                    idealPositions.Add(pos);
                    // The point that reaches or passes the end is still added before the loop
                    // exits, so the last trigger can sit slightly beyond the end.
                    if (triggerDistance > 0 && pos.GetPostion(axisType) >= end.GetPostion(axisType))
                    {
                        break;
                    }
                    else if (triggerDistance < 0 && pos.GetPostion(axisType) <= end.GetPostion(axisType))
                    {
                        break;
                    }
                }
                // Each point is converted on its own index. Every call to Ideal2Real enters the
                // locked mapping check, and the X and Y conversion to drive units needs both
                // coordinates of the point.
                Parallel.For(0, idealPositions.Count, i =>
                {
                    var tmp = idealPositions[i];
                    tmp = this.Ideal2Real(tmp);
                    tmp.X = X.C2D(tmp.X, true);
                    tmp.Y = Y.C2D(tmp.Y, true);
                    idealPositions[i] = tmp;
                });

                // Passes muilt with the points, because each stored point stands for muilt trigger
                // spacings.
                pluginTrigger.SetRandomTrigger(axis, idealPositions, muilt, pulseOnTimeMs, pulseTotalTimeMs);
                return triggerCount * muilt;
            }
        }

        /// <summary>
        /// Each ideal position becomes a 2D point whose other coordinate is 0. The point is
        /// converted ideal to real, then to drive units, and the axis's own compensation is added
        /// for that drive value. FirstIndex, LastIndex and bindname are passed through to the
        /// trigger plugin unchanged.
        /// </summary>
        public void SetTrigger(AxisType axisType, double pulseOnTimeMs, List<double> idealPositions, int FirstIndex, int LastIndex, string bindname = "", int zoneID = 0)
        {
            this.MotionMappingCheck();
            var pluginTrigger = PluginHelper.QueryPlugin<IPulseTrigger>(FilterAddonState.Running);
            var axis = this.Y;
            switch (axisType)
            {
                case AxisType.X:
                    axis = this.X;
                    break;
                case AxisType.Y:
                    axis = this.Y;
                    break;
            }

            var etslist = new List<double>();
            // Results go into an array slot per index, so the parallel loop keeps the input order
            // when they are appended to etslist.
            double[] tmp_arr = new double[idealPositions.Count];
            Parallel.For(0, idealPositions.Count, i =>
            {
                var tmp = axisType == AxisType.X ? new PointD(idealPositions[i], 0) : new PointD(0, idealPositions[i]);
                tmp = this.Ideal2Real(tmp);
                var drive = axis.C2D(tmp.GetPostion(axisType), true);
                drive += axis.GetCompensate(drive);
                tmp_arr[i] = drive;
            });
            etslist.AddRange(tmp_arr);
            pluginTrigger.SetRandomTrigger(axis, pulseOnTimeMs, etslist, FirstIndex, LastIndex, bindname);
        }

        /// <summary>
        /// 设置触发位置（当前位置）
        /// </summary>
        public void SetCurrentTrigger(AxisType axisType, double pulseOnTimeMs, string bindname = "", int zoneID = 0)
        {
            // The trigger is armed at the axis's current position, so no position is converted
            // here. Only the mapping state is refreshed.
            this.MotionMappingCheck();
            var pluginTrigger = PluginHelper.QueryPlugin<IPulseTrigger>(FilterAddonState.Running);
            var axis = this.Y;
            switch (axisType)
            {
                case AxisType.X:
                    axis = this.X;
                    break;
                case AxisType.Y:
                    axis = this.Y;
                    break;
            }
            pluginTrigger.SetCurrentTrigger(axis, pulseOnTimeMs, bindname);
        }

        /// <summary>
        /// The point form of the conversion, used by the trigger methods. It includes the mapping
        /// check that the ref form performs.
        /// </summary>
        private PointD Ideal2Real(PointD ideal)
        {
            var x = ideal.X;
            var y = ideal.Y;
            this.Ideal2Real(ref x, ref y);
            return new PointD(x, y);
        }

        private void DecompensateLinearity(ref double x, ref double y)
        {

        }

        /// <summary>
        /// Sends the motion-folder script named after this coordinate to every running motion
        /// controller. It returns at once when the status's underlying value is above zero.
        /// </summary>
        private void RunMapping()
        {
            if (this._mapping2DStatus > 0) return;

            try
            {
                var mappingFile = Path.Combine(FileSystem.ConfigsPath, string.Format("motion\\{0}.txt", this.Name));
                if (!File.Exists(mappingFile))
                {
                    // A missing file is recorded as a status, so later checks return early rather
                    // than probing the disk again.
                    this._mapping2DStatus = MappingStatus.NotExists;
                    return;
                }

                if (string.IsNullOrEmpty(this.PlatformName))
                {
                    // Throws when PlatformName is empty. The catch below logs the error and leaves
                    // the status unchanged, so the next check tries again.
                    throw new Exception("当前坐标系所属平台为空");
                }

                var mappingContent = File.ReadAllText(mappingFile);

                foreach (var cc in PluginHelper.QueryPlugins<IMotionController>(FilterAddonState.Running))
                {
                    cc.RunBuffer(8, mappingContent);
                }

                // Both callers in this class invoke this only while nonoperation is set, so here
                // the status becomes Loaded_Mapping1.
                this._mapping2DStatus = this.CompensateType.HasFlag(CompensateType.nonoperation) ? MappingStatus.Loaded_Mapping1 : MappingStatus.Loaded_Mapping2;
            }
            catch (Exception ex)
            {
                Log.Error(this, "run mapping script error", ex);
            }
        }

        /// <summary>
        /// Returns without sending anything if no mapping was ever loaded or its file was missing.
        /// Otherwise it sends one ERRORMAPOFF line for each resolved planar axis, followed by STOP,
        /// to every running controller.
        /// </summary>
        private void UnloadMapping()
        {
            lock (this._unLoadLock)
            {
                if (this._mapping2DStatus == MappingStatus.None || this._mapping2DStatus == MappingStatus.NotExists) return;

                try
                {
                    var sb = new StringBuilder();
                    if (X != null)
                    {
                        sb.AppendFormat("ERRORMAPOFF {0},{1}", this.X.ID, 0).AppendLine();
                    }
                    if (Y != null)
                    {
                        sb.AppendFormat("ERRORMAPOFF {0},{1}", this.Y.ID, 0).AppendLine();
                    }
                    sb.Append("STOP");

                    foreach (var cc in PluginHelper.QueryPlugins<IMotionController>(FilterAddonState.Running))
                    {
                        cc.RunBuffer(8, sb.ToString());
                    }

                    this._mapping2DStatus = MappingStatus.UnLoad;
                }
                catch (Exception ex)
                {
                    Log.Error(this, "unload mapping script error", ex);
                }
            }
        }

        /// <summary>
        /// Homes each axis that is not yet mapped to drive position 0 and waits for the move to
        /// finish, then loads that axis's 1D table. Has1DMapping is set even when loading failed,
        /// so a failed axis is not retried until UnLoad1DMapping clears the flag. An exception,
        /// such as a failed move, is logged and leaves _mapping1DStatus as it was.
        /// </summary>
        private void Run1DMapping()
        {
            try
            {
                var success = true;
                if (!X.Has1DMapping)
                {
                    X.BeginMoveTo(X.D2C(0)).WaitDone(-1, true);//回到0位置
                    success &= RunAxis1DMapping(X);
                    X.Has1DMapping = true;
                }
                if (!Y.Has1DMapping)
                {
                    Y.BeginMoveTo(Y.D2C(0)).WaitDone(-1, true);//回到0位置
                    success &= RunAxis1DMapping(Y);
                    Y.Has1DMapping = true;
                }

                // success is false when either axis has no _1D file or its table could not be
                // read. Axes that were already mapped count as success.
                if (success)
                    this._mapping1DStatus = MappingStatus.Loaded_Mapping1;
                else
                    this._mapping1DStatus = MappingStatus.UnLoad;
            }
            catch (Exception ex)
            {
                Log.Error(this, "run mapping script error", ex);
            }
        }

        /// <summary>
        /// Returns early only when nothing was ever loaded. Otherwise it clears both axis flags,
        /// marks the status UnLoad and sends MFLAGS lines plus STOP to every running controller.
        /// Once the status is UnLoad, the early return no longer applies, so each check made while
        /// dynamic_1D is cleared sends this script again.
        /// </summary>
        private void UnLoad1DMapping()
        {
            if (this._mapping1DStatus == MappingStatus.None && !X.Has1DMapping && !Y.Has1DMapping)
                return;

            X.Has1DMapping = false;
            Y.Has1DMapping = false;
            this._mapping1DStatus = MappingStatus.UnLoad;

            var sb = new StringBuilder();
            sb.AppendFormat(string.Format("MFLAGS({0}).#DEFCON = 1", this.X.ID)).AppendLine();
            sb.AppendFormat(string.Format("MFLAGS({0}).#DEFCON = 1", this.Y.ID)).AppendLine();
            sb.Append("STOP");
            foreach (var cc in PluginHelper.QueryPlugins<IMotionController>(FilterAddonState.Running))
            {
                cc.RunBuffer(8, sb.ToString());
            }
        }

        /// <summary>
        /// The table is parsed into the axis before the script goes to the controllers. The script
        /// is sent even when parsing fails, and the parse result is what the method returns.
        /// </summary>
        private bool RunAxis1DMapping(IAxis axis)
        {
            var file = Path.Combine(FileSystem.ConfigsPath, string.Format("motion\\{0}_1D.txt", axis.Name));
            if (!File.Exists(file)) return false;

            var content = File.ReadAllText(file);

            var recorded = RecordAxis1DMapping(axis, content);

            foreach (var cc in PluginHelper.QueryPlugins<IMotionController>(FilterAddonState.Running))
            {
                cc.RunBuffer(8, content);
            }

            return recorded;
        }

        /// <summary>
        /// Builds the axis's 1D table keyed by position. Entry i is keyed at base + inc × i. For
        /// example, base 10, inc 5 and N = 3 give keys 10, 15 and 20, each holding that row's error
        /// value.
        /// </summary>
        private bool RecordAxis1DMapping(IAxis axis, string content)
        {
            try
            {
                // The script is parsed by text search. It expects a line declaring "global real
                // <axis>_err(N)", lines "<axis>_inc =" and "<axis>_base =", and one "<axis>_err(i)
                // =" line for each i below N. Any missing line throws, and the table is then not
                // set and false returned.
                var contents = content.Split(new[] { "\n" }, StringSplitOptions.None).Where(c => c != null);
                var axis_numStr = contents.Where(c => c.Contains("global real " + axis.Name + "_err")).FirstOrDefault();
                var axis_num = Convert.ToInt32(axis_numStr.Split('(')[1].Split(')')[0]);


                var axis_incStr = contents.Where(c => c.Contains(axis.Name + "_inc =")).FirstOrDefault().Split('=')[1];
                var axis_inc = Convert.ToDouble(axis_incStr);

                var axis_baseStr = contents.Where(c => c.Contains(axis.Name + "_base =")).FirstOrDefault().Split('=')[1];
                var axis_base = Convert.ToDouble(axis_baseStr);

                var dic_1D = new Dictionary<double, double>();
                for (int i = 0; i < axis_num; i++)
                {
                    var axisRowStr = contents.Where(c => c.Contains(axis.Name + "_err(" + i + ")")).FirstOrDefault();
                    var axisRowValueStr = axisRowStr.Split('=')[1].Trim();
                    var axisRowValue = Convert.ToDouble(axisRowValueStr);
                    dic_1D.Add(axis_base + (axis_inc * i), axisRowValue);
                }
                axis.Set1DDynamicCompensation(dic_1D);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        private void DecompensateScale(ref double x, ref double y)
        {

        }

        private void DecompensateOrthogonality(ref double x, ref double y)
        {

        }

        private void DecompensateStraightness(ref double x, ref double y)
        {

        }

        /// <summary>
        /// Finds the first segment whose start and end bracket the point's coordinate on the given
        /// axis, and linearly interpolates the other axis along that segment. For example, a
        /// segment from (0,0) to (10,2) evaluated at X = 5 gives 5/10 × 2 + 0 = 1. A segment only
        /// matches when its start is not past its end on that axis. With no segment, or no match,
        /// the method returns 0.
        /// </summary>
        private double GetCorrectValue(PointD point, AxisType axis, List<LineSegment> lstLineSegment)
        {
            if (lstLineSegment.Count > 0)
            {
                var realPos = point.GetPostion(axis);
                for (int i = 0; i < lstLineSegment.Count; i++)
                {
                    if (realPos >= lstLineSegment[i].ptStart.GetPostion(axis) &&
                        realPos <= lstLineSegment[i].ptEnd.GetPostion(axis))
                    {
                        var disOtherAxis = lstLineSegment[i].ptEnd.GetPostion(axis.GetOtherAxis()) - lstLineSegment[i].ptStart.GetPostion(axis.GetOtherAxis());
                        var disThisAxis = lstLineSegment[i].ptEnd.GetPostion(axis) - lstLineSegment[i].ptStart.GetPostion(axis);
                        var subThisAxis = realPos - lstLineSegment[i].ptStart.GetPostion(axis);

                        var result = subThisAxis / disThisAxis * disOtherAxis + lstLineSegment[i].ptStart.GetPostion(axis.GetOtherAxis());
                        return result;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Reading TopCamera here queries the plugin list each time, so the text shows NULL
        /// whenever that camera is not running.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[name={0},coordinateType={1},compensateType={2},camera={3}]",
                this.Name,
                this.CoordinateType.GetDescription(),
                this.CompensateType.GetDescription(),
                this.TopCamera == null ? "NULL" : this.TopCamera.Name);
        }

        public PointD GetIdealPos()
        {
            GetIdealPos(out var ix, out var iy);
            return new PointD(ix, iy);
        }

        /// <summary>
        /// Uses command positions rather than feedback positions, so the result is the last
        /// commanded target converted to ideal coordinates. BeginMove on a single axis builds on
        /// this.
        /// </summary>
        public void GetIdealPos(out double x, out double y)
        {
            this.MotionMappingCheck();
            x = this.X.GetPosition(PositionType.Command);
            y = this.Y.GetPosition(PositionType.Command);
            Real2Ideal(ref x, ref y);
        }

        /// <summary>
        /// Used only by UnloadMapping. When UnloadMapping is called from MotionMappingCheck, this
        /// lock is taken while the lock on this instance is already held.
        /// </summary>
        private object _unLoadLock = new object();
    }
}
