/*
 * Checks that lines written through a ServiceBase reach the exposure trace file of the table they
 * name, as ZennenexContext opens and clears that table's trace. Lines written while a table has no
 * open trace are held and land in its next file ahead of later lines. Two ExposureTraceFile
 * objects opened with one name within the same second share one file, in the order they wrote. The
 * produce capacity record is expected to resume for the job already loaded and to start again at
 * zero for another job.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zennenex.Kernal.Utity;
using Zennenex.Services;
using Zennenex.Services.Job;
using Zennenex.Services.Workflow;

namespace Zennenex.Tests
{
    /// <summary>The services' trace files and the production capacity record.</summary>
    [Collection("machine")]
    public class ServiceTests : IDisposable
    {
        private readonly MachineFixture _machine;
        private readonly ShippedJobs _jobsFile = new ShippedJobs();

        public ServiceTests(MachineFixture machine)
        {
            _machine = machine;
        }

        public void Dispose()
        {
            _jobsFile.Dispose();
        }

        /// <summary>
        /// Exposes ServiceBase's protected Error, Info and TraceBegin, all under the service name
        /// probe, so the test can write as a service would.
        /// </summary>
        private class ProbeService : ServiceBase
        {
            public ProbeService() : base("probe")
            {
            }

            public void Write(string table, string text, bool error)
            {
                if (error)
                {
                    Error(table, "{0}", text);
                }
                else
                {
                    Info(table, "{0}", text);
                }
            }

            public void Begin(string table, string text)
            {
                TraceBegin(table, "probe", "{0}", text);
            }
        }

        [Fact]
        public void WritesForAClearedTableWaitForItsNextTraceFile()
        {
            var service = new ProbeService();
            // Initialize opens a trace for TraceTable, and Clear closes it at once, so the next
            // two writes happen while the table is cleared.
            ZennenexContext.Initialize("TraceA", "TraceTable");
            ZennenexContext.Clear("TraceTable");
            service.Write("TraceTable", "while cleared", true);
            service.Begin("TraceTable", "begun while cleared");
            // A table that never had a trace file gets no trace.
            service.Begin("NoTraceTable", "never traced");

            // Eight hex characters of a new GUID make the name unique, so Single finds only this
            // run's file.
            var name = "TraceB" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ZennenexContext.Initialize(name, "TraceTable");
            service.Write("TraceTable", "after reopening", false);
            // Clearing again closes the second trace, so its text is complete before it is read.
            ZennenexContext.Clear("TraceTable");

            var file = Directory.GetFiles(Path.Combine(FileSystem.LogsPath, "exposures"), name + "*").Single();
            var text = File.ReadAllText(file);
            // The held line is expected in the reopened file, and before the line written after
            // reopening.
            Assert.True(text.IndexOf("while cleared") >= 0 && text.IndexOf("while cleared") < text.IndexOf("after reopening"), text);
            Assert.True(text.IndexOf("begun while cleared") >= 0 && text.IndexOf("begun while cleared") < text.IndexOf("after reopening"), text);
        }

        [Fact]
        public void ASecondTraceOfTheSameNameWithinTheSecondAppendsToTheFirstsFile()
        {
            var name = "TraceTwice" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Both opens fall in one second, so both name the same file.
            while (DateTime.Now.Millisecond > 500)
                Thread.Sleep(20);
            var first = new ExposureTraceFile(name);
            first.Info("test", "from the first");
            var second = new ExposureTraceFile(name);
            second.Info("test", "from the second");
            // Both are closed before reading, so both writers' lines are in the one file.
            first.Close();
            second.Close();

            var text = File.ReadAllText(Directory.GetFiles(Path.Combine(FileSystem.LogsPath, "exposures"), name + "*").Single());
            Assert.True(text.IndexOf("from the first") >= 0 && text.IndexOf("from the first") < text.IndexOf("from the second"), text);
        }

        [Fact]
        public void TheCapacityRecordResumesForTheSameJobAndStartsAnewForAnother()
        {
            _machine.Run("load DEMO-1S");
            ZennenexContext.InitializeProduceCapacity();
            var first = ZennenexContext.ProduceCapacity;
            // Counts 2 on the loaded DEMO-1S record, which the next initialisation should find
            // again.
            ZennenexContext.UpdateProduceCapacity(2);

            // Dropping the in-memory record makes InitializeProduceCapacity rebuild it, so the
            // asserts show it came back with the same Id and count.
            ZennenexContext.ProduceCapacity = null;
            ZennenexContext.InitializeProduceCapacity();
            Assert.Equal(first.Id, ZennenexContext.ProduceCapacity.Id);
            Assert.Equal(first.Capacitaty, ZennenexContext.ProduceCapacity.Capacitaty);

            _machine.Run("load DEMO-2S");
            // Loading another job gives a new record named after that job, with a count of 0.
            ZennenexContext.InitializeProduceCapacity();
            Assert.NotEqual(first.Id, ZennenexContext.ProduceCapacity.Id);
            Assert.Equal("DEMO-2S", ZennenexContext.ProduceCapacity.JobName);
            Assert.Equal(0, ZennenexContext.ProduceCapacity.Capacitaty);
        }
    }
}
