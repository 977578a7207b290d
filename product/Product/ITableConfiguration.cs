/*
 * TableConfiguration implements this and TableManager exposes every table through it; settings are
 * read-only apart from FirstLayerSide and WorkMode, and the run state is written by the workflow
 * and never serialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Zennenex.CalibrationLib.DMDCenterOffsetToDMD0CenterCalibration;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Kernal._3D;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;

namespace Zennenex.Product
{
    /// <summary>
    /// One exposure table: its coordinate systems and settings, and the run state of the
    /// workflow on it.
    /// </summary>
    public interface ITableConfiguration
    {
        #region settings
        string Name { get; }

        bool Enable { get; }

        TableType TableType { get; }

        /// <summary>
        /// TableConfiguration searches CoorManager by name on every read of each coordinate, giving
        /// null when no name matches.
        /// </summary>
        ICoordinate CoordExpose { get; }

        ICoordinate CoordAlgnmentLeft { get; }

        ICoordinate CoordAlgnmentRight { get; }

        double ExposureBaseAxisXPostion { get; }

        /// <summary>
        /// Each read builds a new PointD from a two-element [x, y] array.
        /// </summary>
        PointD LocatorLocation { get; }

        PointD LocatorOriginalLocation { get; }

        PointD LoadPcbLocation { get; }

        RectD Geometrics { get; }

        double OffsetX { get; }

        double OffsetY { get; }

        /// <summary>
        /// Defaults to 1 when tables.json omits it, as do ScaleY and LensRatio.
        /// </summary>
        double ScaleX { get; }

        double ScaleY { get; }

        double LensRatio { get; }

        double FocusPlaneAligment { get; }

        double FocusPlaneExposure { get; }

        bool IsEnableCompensateExpose { get; }

        int CompensateExposeX { get; }

        int CompensateExposeY { get; }

        bool EnableManualOffsetCompensate { get; }

        bool EnableManualReverseCompensate { get; }

        StripOffsetType StripOffsetType { get; }

        string Bleds { get; }

        string VerticalBleds { get; }

        double VerticalBledsMinHeight { get; }

        LayerSide FirstLayerSide { get; set; }

        WorkMode WorkMode { get; set; }

        /// <summary>
        /// Returns a zero vector when the DLP id has no entry; GetStripOffset does the same for a
        /// missing strip index.
        /// </summary>
        VectorD GetDlpOffset(int dlpId);

        VectorD GetStripOffset(int stripIndex);

        /// <summary>
        /// Returns a new dictionary of DLP id to offset, empty when the strip index has no entry.
        /// </summary>
        Dictionary<int, VectorD> GetIndependentStripOffset(int stripIndex);

        /// <summary>
        /// Picks the entry whose velocity is closest: with offsets at 100 and 200, velocity 140
        /// yields the 100 entry; returns 0 when none exist.
        /// </summary>
        double GetReverseOffset(double velocity);
        #endregion

        #region run state
        /// <summary>
        /// StepChanged fires only when the new value differs, after it is stored, on the setting
        /// thread.
        /// </summary>
        string Step { get; set; }

        event Action<ITableConfiguration, string> StepChanged;

        string LastStepDump { get; set; }

        string StartTime { get; set; }

        int BoardIndex { get; set; }

        bool IsRunning { get; set; }

        bool IsIfContinue { get; set; }

        bool IsWhileContinue { get; set; }

        bool FirstRound { get; set; }

        bool boolStop { get; set; }

        bool boolChangeStartOrEnd { get; set; }

        LayerSide CurrentLayserSide { get; set; }

        PrintProecess PrintProecess { get; set; }

        MachineStatus MachineStatus { get; set; }

        DownMachineStatus DownMachineStatus { get; set; }

        CalibStatus CaliResult { get; set; }

        DateTime AlignmentStartTime { get; set; }

        DateTime AlignmentEndTime { get; set; }

        DateTime ExposureStartTime { get; set; }

        DateTime ExposureEndTime { get; set; }

        Stopwatch CT { get; set; }

        Stopwatch stopWatch { get; set; }

        /// <summary>Reset when the table's workflow starts and set when it has ended.</summary>
        ManualResetEvent waitHandle { get; }

        /// <summary>Clears the alarm state so that a new run may start.</summary>
        void ResetMachinStatus();
        #endregion
    }
}
