using System;
using Xunit;
using Zennenex.CalibrationLib.AlignmentToExposureCalibration;
using Zennenex.CalibrationLib.DMDCenterLocationCalibration;
using Zennenex.CalibrationLib.TopCameraLocationCalibration;
using Zennenex.Kernal._2D;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;
using Zennenex.Services.Coordinates;

namespace Zennenex.Tests
{
    /// <summary>The rules under the coordinate commands: matrices, conversions, compensation.</summary>
    [Collection("machine")]
    public class CoordinateTests
    {
        private readonly MachineFixture _machine;

        public CoordinateTests(MachineFixture machine)
        {
            _machine = machine;
        }

        [Fact]
        public void ARoundTripConversionCarriesTheDriftOfTheCameraOffset()
        {
            var table = _machine.Table("Table1");
            var calibration = Calibration(table.CoordExpose);
            var drift = LiveCameraOffset(table.CoordExpose) - calibration.DMD0ToTopCamBaseLocation;
            var inverse = calibration.Matrix.Invert();
            var expected = inverse.Transform(new PointD(drift.X, drift.Y)) - inverse.Transform(new PointD(0, 0));

            var p = new PointD(100, 200);
            var alignment = CoordinatePositionHelper.ConvertExposureToAlignment(table, table.CoordAlgnmentLeft, new PointD(p.X, p.Y));
            var back = CoordinatePositionHelper.ConverAlignmentToExposure(table, table.CoordAlgnmentLeft, alignment);
            Assert.Equal(p.X + expected.X, back.X, 9);
            Assert.Equal(p.Y + expected.Y, back.Y, 9);
        }

        [Fact]
        public void NormalModeUsesTheRegionMatrixAndTheNearestRegionOutside()
        {
            var table = _machine.Table("Table1");
            var calibration = Calibration(table.CoordExpose);
            var last = calibration.Matrixs[calibration.Matrixs.Count - 1].Matrix;
            var offset = LiveCameraOffset(table.CoordExpose) - calibration.DMD0ToTopCamBaseLocation;
            SystemConfiguration.Instance.Calibmode = CalibMode.Normal;
            try
            {
                // (750, 500) lies in the last calibrated region; (900, 900) lies outside them all,
                // nearest to the last.
                foreach (var p in new[] { new PointD(750, 500), new PointD(900, 900) })
                {
                    var r = CoordinatePositionHelper.ConvertExposureToAlignment(table, table.CoordAlgnmentLeft, new PointD(p.X, p.Y));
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
            Assert.InRange(Math.Abs(x - 300) + Math.Abs(y - 350), 1e-4, 0.05);
            VIcalibcompensate.GetVIcalibcompensate("Table1_Exposure", ref x, ref y);
            Assert.Equal(300, x, 6);
            Assert.Equal(350, y, 6);

            // A coordinate without a .data file, and an unknown name, are left as they are.
            foreach (var name in new[] { "Table2_Exposure", "Nope" })
            {
                x = 300;
                y = 350;
                VIcalibcompensate.RemoveVIcalibcompensate(name, ref x, ref y);
                Assert.Equal(300, x);
                Assert.Equal(350, y);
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
            return dmd.Offset - top.TopCamToBotCCD;
        }
    }
}
