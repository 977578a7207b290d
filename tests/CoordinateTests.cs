/*
 * Tests the coordinate conversions on the shared machine fixture. Exposure-to-alignment conversion
 * must round-trip in both VI and Normal calibration modes. In Normal mode the conversion must
 * apply the last region matrix, then the locator origin, then the live camera offset. The .data
 * compensation must be removable and re-appliable by coordinate name, and an X-axis list trigger
 * must fire at compensated positions. Each test mutates shared singletons (table offsets,
 * SystemConfiguration, calibration results, config files) and puts them back in a finally block,
 * resetting Calibmode to VI and ExposureXPos to Movable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;
using Zennenex.Calibration;
using Zennenex.CalibrationLib.AlignmentToExposureCalibration;
using Zennenex.CalibrationLib.DMDCenterLocationCalibration;
using Zennenex.CalibrationLib.TopCameraLocationCalibration;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Utity;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product.Plugin;
using Zennenex.Services.Coordinates;
using Zennenex.Stubs.Devices;

namespace Zennenex.Tests
{
    /// <summary>The rules under the coordinate commands: matrices, conversions, compensation.</summary>
    [Collection("machine")]
    public class CoordinateTests
    {
        /// <summary>
        /// The fixture is shared by every test in the "machine" collection, so the table objects it
        /// hands out carry any change a test leaves behind.
        /// </summary>
        private readonly MachineFixture _machine;

        public CoordinateTests(MachineFixture machine)
        {
            _machine = machine;
        }

        [Fact]
        public void AlignmentToExposureUndoesExposureToAlignment()
        {
            var table = _machine.Table("Table1");
            // The calibration is found by matching its CoordName to the exposure coordinate's
            // name, which the finally block relies on when it restores that name.
            var calibration = Calibration(table.CoordExpose);
            var p = new PointD(400, 300);
            try
            {
                // A manual offset (µm) and a separate exposure stage standing off its base X.
                JsonConvert.PopulateObject("{ \"OffsetX\": 50, \"OffsetY\": -30 }", table);
                // PopulateObject sets the enum from its name as spelled in JSON, here "Seprate".
                JsonConvert.PopulateObject("{ \"ExposureXPos\": \"Seprate\" }", SystemConfiguration.Instance);
                foreach (var mode in new[] { CalibMode.VI, CalibMode.Normal })
                {
                    SystemConfiguration.Instance.Calibmode = mode;
                    var alignment = CoordinatePositionHelper.ConvertExposureToAlignment(table, table.CoordAlgnmentLeft, new PointD(p.X, p.Y), 250);
                    var back = CoordinatePositionHelper.ConverAlignmentToExposure(table, table.CoordAlgnmentLeft, alignment, 250);
                    // Equality to nine decimal places: the round trip must reproduce the start
                    // point, not just come near it.
                    Assert.Equal(p.X, back.X, 9);
                    Assert.Equal(p.Y, back.Y, 9);
                }

                // Without a calibration of the exposure coordinate only the camera offset applies, both ways.
                JsonConvert.PopulateObject("{ \"CoordName\": \"none\" }", calibration);
                // The same conversion in the other direction is done through the general
                // ConvertPosition entry point, so both paths are checked against each other.
                var camera = CoordinatePositionHelper.ConvertPosition(table, table.CoordExpose, table.CoordAlgnmentLeft, new PointD(p.X, p.Y), 250, true);
                var returned = CoordinatePositionHelper.ConverAlignmentToExposure(table, table.CoordAlgnmentLeft, camera, 250);
                Assert.Equal(p.X, returned.X, 9);
                Assert.Equal(p.Y, returned.Y, 9);
            }
            finally
            {
                // Restoring CoordName is what lets later Calibration lookups find this result
                // again; otherwise it would stay named "none".
                JsonConvert.PopulateObject("{ \"CoordName\": \"" + table.CoordExpose.Name + "\" }", calibration);
                JsonConvert.PopulateObject("{ \"OffsetX\": 0, \"OffsetY\": 0 }", table);
                JsonConvert.PopulateObject("{ \"ExposureXPos\": \"Movable\" }", SystemConfiguration.Instance);
                SystemConfiguration.Instance.Calibmode = CalibMode.VI;
            }
        }

        [Fact]
        public void NormalModeUsesTheRegionMatrixAndTheNearestRegionOutside()
        {
            var table = _machine.Table("Table1");
            var calibration = Calibration(table.CoordExpose);
            // The last entry in Matrixs is the region that both test points should resolve to.
            var last = calibration.Matrixs[calibration.Matrixs.Count - 1].Matrix;
            // The expected shift is the live camera offset less the offset stored at calibration
            // time, so only the drift since calibration is added.
            var offset = LiveCameraOffset(table.CoordExpose) - calibration.DMD0ToTopCamBaseLocation;
            SystemConfiguration.Instance.Calibmode = CalibMode.Normal;
            try
            {
                // (750, 500) lies in the last calibrated region; (900, 900) lies outside them all,
                // nearest to the last.
                foreach (var p in new[] { new PointD(750, 500), new PointD(900, 900) })
                {
                    var r = CoordinatePositionHelper.ConvertExposureToAlignment(table, table.CoordAlgnmentLeft, new PointD(p.X, p.Y));
                    // Expected = last region matrix applied to p, plus the locator origin, plus
                    // that drift; the same formula must hold inside and outside the regions.
                    var expected = last.Transform(p) + new VectorD(table.LocatorOriginalLocation.X, table.LocatorOriginalLocation.Y) + offset;
                    Assert.Equal(expected.X, r.X, 9);
                    Assert.Equal(expected.Y, r.Y, 9);
                }
            }
            finally
            {
                SystemConfiguration.Instance.Calibmode = CalibMode.VI;
            }
        }

        [Fact]
        public void CompensationIsRemovedAndAppliedByCoordinateName()
        {
            double x = 300, y = 350;
            VIcalibcompensate.RemoveVIcalibcompensate("Table1_Exposure", ref x, ref y);
            // The compensation must move the point measurably (total shift at least 1e-4) but only
            // slightly (under 0.05).
            Assert.InRange(Math.Abs(x - 300) + Math.Abs(y - 350), 1e-4, 0.05);
            VIcalibcompensate.GetVIcalibcompensate("Table1_Exposure", ref x, ref y);
            // Applying the compensation after removing it must bring the point back to six
            // decimals.
            Assert.Equal(300, x, 6);
            Assert.Equal(350, y, 6);

            // A coordinate without a .data file, one whose .data file cannot be read, and an
            // unknown name, are left as they are.
            var data = Path.Combine(FileSystem.ConfigsPath, "Table1_Exposure.data");
            var saved = File.ReadAllText(data);
            try
            {
                // "size 5" makes the file unreadable; the reload is needed because compensation is
                // served from what was last loaded.
                File.WriteAllText(data, "size 5");
                VIcalibcompensate.ReLoadALLcompensate();
                foreach (var name in new[] { "Table2_Exposure", "Table1_Exposure", "Nope" })
                {
                    x = 300;
                    y = 350;
                    VIcalibcompensate.RemoveVIcalibcompensate(name, ref x, ref y);
                    // Exact equality: an unusable or unknown entry must leave the point untouched.
                    Assert.Equal(300, x);
                    Assert.Equal(350, y);
                }
            }
            finally
            {
                File.WriteAllText(data, saved);
                // Reloading after writing back the saved text makes the loaded compensation match
                // the file again for later tests.
                VIcalibcompensate.ReLoadALLcompensate();
            }
        }

        [Fact]
        public void TriggersAlongXAreSteppedAndPlacedAlongX()
        {
            var coordinate = (TZCoordinate)_machine.Table("Table1").CoordExpose;
            // The cast assumes the fixture's pulse-trigger plugin is the stub, which exposes
            // PulseFired.
            var trigger = (StubPulseTrigger)PluginHelper.QueryPlugin<IPulseTrigger>();
            // Random mode from X 100 to 110 at one pulse per mm.
            Assert.Equal(10, coordinate.SetTrigger(AxisType.X, 1, 2, new PointD(100, 200), new PointD(110, 200), 1, TriggerMode.Random));

            // A list of X positions fires where the X axis reaches them, with the .data
            // compensation (which a print cycle's settings may have turned off) of X positions.
            var fired = new List<double>();
            // Only X-axis pulses are kept, and adds are locked so they don't race with however
            // PulseFired is raised.
            Action<StubPulseTrigger, IAxis, double> onPulse = (t, axis, position) => { if (axis == coordinate.X) lock (fired) fired.Add(position); };
            var compensation = coordinate.CompensateType;
            // The moving flag is added for this test only; the saved value is restored in the
            // finally block.
            coordinate.SetCompensateType(compensation | CompensateType.moving);
            // Starting from 0 makes the X move to 250 cross all three listed positions.
            coordinate.BeginMove(new PointD(0, 0)).WaitDone(10000);
            trigger.PulseFired += onPulse;
            try
            {
                coordinate.SetTrigger(AxisType.X, 1, new List<double> { 100, 150, 200 }, 0, 2, "x-list");
                coordinate.BeginMove(AxisType.X, 250).WaitDone(10000);
            }
            finally
            {
                trigger.PulseFired -= onPulse;
                trigger.StopTrigger(coordinate.X, "x-list");
                coordinate.SetCompensateType(compensation);
            }
            Assert.Equal(3, fired.Count);
            // Each pulse should come at its ideal X with the compensation removed (Y taken as 0),
            // in the listed order.
            foreach (var (ideal, position) in new[] { 100.0, 150, 200 }.Zip(fired, (i, f) => (i, f)))
            {
                double x = ideal, y = 0;
                VIcalibcompensate.RemoveVIcalibcompensate(coordinate.Name, ref x, ref y);
                Assert.Equal(x, position, 6);
            }
        }

        private static AlignmentToExposureCalibrationResult Calibration(ICoordinate exposure)
        {
            return CalibrationResultHelper.GetResult<AlignmentToExposureCalibrationResult>(r => r.CoordName == exposure.Name);
        }

        private static VectorD LiveCameraOffset(ICoordinate coordinate)
        {
            var dmd = CalibrationResultHelper.GetResult<DMDCenterLocationCalibrationResult>(r => r.DlpId == 0 && r.BotCameraName == coordinate.DownCamera.Name);
            var top = CalibrationResultHelper.GetResult<TopCameraLocationCalibrationResult>(r => r.CoordName == coordinate.Name);
            // The live offset is the DMD centre offset minus the top camera's offset to the bottom
            // CCD.
            return dmd.Offset - top.TopCamToBotCCD;
        }
    }
}
