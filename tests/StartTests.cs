using System;
using System.Diagnostics;
using System.Text;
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

        [Fact]
        public void QuitJustAfterStartStopsTheCycleAndTheProgramEndsWithNoBoxOpen()
        {
            // The program itself: quit right after start, while the cycle's task still brings the
            // tables to load and no table runs yet.
            using (new ShippedJobs())
            using (var program = Process.Start(new ProcessStartInfo("mono", "Zennenex.Start.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            }))
            {
                var output = new StringBuilder();
                program.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginOutputReadLine();
                try
                {
                    program.StandardInput.WriteLine("load DEMO-2S");
                    program.StandardInput.WriteLine("start");
                    program.StandardInput.WriteLine("quit");
                    // A box left open by the cycle's thread keeps the program from ending.
                    var ended = program.WaitForExit(60000);
                    lock (output)
                    {
                        Assert.True(ended, output.ToString());
                        Assert.Contains("stop requested", output.ToString());
                        Assert.EndsWith("printing False", output.ToString().TrimEnd());
                    }
                }
                finally
                {
                    if (!program.HasExited)
                        program.Kill();
                }
            }
        }
    }
}
