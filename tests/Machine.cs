using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zennenex.Kernal.Utity;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Services.Job;
using Zennenex.Start;

namespace Zennenex.Tests
{
    /// <summary>
    /// The machine as the start program builds it: settings, plugins and tables, started once for
    /// every test of the collection, with the shell's output captured.
    /// </summary>
    public class MachineFixture
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _writer;

        public MachineFixture()
        {
            _writer = TextWriter.Synchronized(_output);
            Shell = new Shell(_writer);
            Shell.Start();
        }

        public Shell Shell { get; }

        /// <summary>All the shell printed so far, the events of the machine's threads included.</summary>
        public string Output
        {
            get
            {
                lock (_writer)
                {
                    return _output.ToString();
                }
            }
        }

        /// <summary>Runs one command line and returns what it printed.</summary>
        public string Run(string line)
        {
            lock (_output)
            {
                var sb = _output.GetStringBuilder();
                var start = sb.Length;
                Assert.True(Shell.Execute(line));
                return sb.ToString(start, sb.Length - start);
            }
        }

        public ITableConfiguration Table(string name)
        {
            return TableManager.Instance.Tables.Single(t => t.Name == name);
        }
    }

    /// <summary>
    /// The shipped jobs file as a test found it: loads, prints and copies write to it, and the
    /// build copies configs/ beside the tests again only when it rebuilds them. Dispose writes it
    /// back and has the job lists read it again.
    /// </summary>
    internal sealed class ShippedJobs : IDisposable
    {
        private static readonly string JobsPath = Path.Combine(FileSystem.ConfigsPath, "jobs.json");
        private readonly byte[] _found = File.ReadAllBytes(JobsPath);

        public void Dispose()
        {
            File.WriteAllBytes(JobsPath, _found);
            JobProviderService.Instance.RefreshDb();
        }
    }

    /// <summary>Waits for what the machine's threads do.</summary>
    internal static class Poll
    {
        /// <summary>True as soon as the condition holds, false when it still fails after the time.</summary>
        public static bool Eventually(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    [CollectionDefinition("machine")]
    public class MachineCollection : ICollectionFixture<MachineFixture>
    {
    }
}
