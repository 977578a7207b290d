using Xunit;

namespace Zennenex.Tests
{
    /// <summary>The start program itself: the machine it builds from the settings and the lines it runs.</summary>
    [Collection("machine")]
    public class StartTests
    {
        private readonly MachineFixture _machine;

        public StartTests(MachineFixture machine)
        {
            _machine = machine;
        }

        [Fact]
        public void TheStartBuildsTheShippedTablesOnThePluginsAxesAndAWrongLinePrintsAnError()
        {
            // The tables and coordinates come from the settings, their axes from the motion controller plugin.
            var text = _machine.Run("tables");
            foreach (var (table, axes) in new[] { ("Table1", "T1"), ("Table2", "T2") })
            {
                Assert.Contains("table " + table, text);
                Assert.Contains(table + "_Exposure: " + axes + "_X=", text);
                Assert.Contains(table + "_AlignmentLeft: " + axes + "_AXL=", text);
                Assert.Contains(table + "_AlignmentRight: " + axes + "_AXR=", text);
            }
            Assert.Contains("error: no coordinate named 'Nope'", _machine.Run("move Nope 1 2"));
        }
    }
}
