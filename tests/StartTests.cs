using System;
using System.Linq;
using Xunit;
using Zennenex.Kernal._2D;
using Zennenex.Product.Configuration;
using Zennenex.Services.Coordinates;

namespace Zennenex.Tests
{
    /// <summary>The start program's commands of the machine's ground: tables, move, convert.</summary>
    [Collection("machine")]
    public class StartTests
    {
        private readonly MachineFixture _machine;

        public StartTests(MachineFixture machine)
        {
            _machine = machine;
        }

        [Fact]
        public void TablesListsTheShippedTablesWithTheirCoordinates()
        {
            var text = _machine.Run("tables");
            foreach (var table in new[] { "Table1", "Table2" })
            {
                Assert.Contains("table " + table, text);
                Assert.Contains(table + "_Exposure", text);
                Assert.Contains(table + "_AlignmentLeft", text);
                Assert.Contains(table + "_AlignmentRight", text);
            }
        }

        [Fact]
        public void MoveReachesThePositionWithTheDataCompensationApplied()
        {
            Assert.Equal(CalibMode.VI, SystemConfiguration.Instance.Calibmode);
            var text = _machine.Run("move Table1_Exposure 120 240");
            Assert.Contains("moved Table1_Exposure", text);

            var coordinate = _machine.Table("Table1").CoordExpose;
            var ideal = coordinate.GetIdealPos();
            Assert.Equal(120, ideal.X, 6);
            Assert.Equal(240, ideal.Y, 6);
            // Table1_Exposure has a .data file: the axes stand a few microns away from the
            // ideal position. Table2 has none, so its axes stand exactly there.
            var dx = Math.Abs(coordinate.X.GetPosition() - 120);
            Assert.InRange(dx, 1e-4, 0.05);

            _machine.Run("move Table2_Exposure 120 240");
            Assert.Equal(120, _machine.Table("Table2").CoordExpose.X.GetPosition(), 6);
        }

        [Fact]
        public void ConvertPrintsBothConversions()
        {
            var text = _machine.Run("convert Table1 100 200");
            Assert.Contains("exposure (100, 200) -> alignment Table1_AlignmentLeft", text);
            Assert.Contains("alignment Table1_AlignmentLeft (100, 200) -> exposure", text);
        }

        [Fact]
        public void WrongNamesAndNumbersPrintAnErrorAndTheLoopGoesOn()
        {
            Assert.Contains("error: no table named 'Nope'", _machine.Run("convert Nope 1 2"));
            Assert.Contains("error: no coordinate named 'Nope'", _machine.Run("move Nope 1 2"));
            Assert.Contains("error: 'x1' is not a number", _machine.Run("move Table1_Exposure x1 2"));
            Assert.Contains("error: unknown command", _machine.Run("fly"));
            Assert.Contains("table Table1", _machine.Run("tables"));
        }

        [Fact]
        public void AMoveWithTheServoOffFails()
        {
            _machine.Run("sim servo T2_AXR off");
            try
            {
                Assert.Contains("error:", _machine.Run("move Table2_AlignmentRight 30 40"));
            }
            finally
            {
                _machine.Run("sim servo T2_AXR on");
            }
            Assert.Contains("moved Table2_AlignmentRight", _machine.Run("move Table2_AlignmentRight 30 40"));
        }
    }
}
