/*
 * Starts the start program as its own mono process, from a temporary copy of the test binaries and
 * configs in which every StubSensorController entry is removed from plugins.json. It feeds the
 * process "alarms" and "quit" on standard input and checks the combined output. This test stays
 * outside the shared machine collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennenex.Kernal.Utity;

namespace Zennenex.Tests
{
    /// <summary>
    /// A machine without any environment sensor controller: the start program run on its own,
    /// beside a copy of the settings whose plugin list names none.
    /// </summary>
    public class NoSensorTests
    {
        [Fact]
        public async Task WithoutASensorControllerTheStartBlocksExposureAndRaises8000()
        {
            // The GUID gives each run its own directory, which the finally block deletes.
            var root = FileSystem.GetTmpDirectory("nosensor", Guid.NewGuid().ToString("N"));
            try
            {
                var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
                // Only .dll and .exe files are copied into bin.
                foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                {
                    File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
                }
                var configs = Path.Combine(root, "configs");
                foreach (var file in Directory.GetFiles(FileSystem.ConfigsPath, "*", SearchOption.AllDirectories))
                {
                    // The separator is trimmed because Path.Combine would drop configs if the
                    // relative part began with one, treating it as rooted.
                    var target = Path.Combine(configs, file.Substring(FileSystem.ConfigsPath.Length).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                var plugins = JArray.Parse(File.ReadAllText(Path.Combine(configs, "plugins.json")));
                // ToList collects the matches first, since removing from the array while
                // enumerating it would fail.
                plugins.Where(p => ((string)p["type"]).EndsWith("StubSensorController")).ToList().ForEach(p => p.Remove());
                File.WriteAllText(Path.Combine(configs, "plugins.json"), plugins.ToString());

                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "Zennenex.Start.exe") + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(start))
                {
                    // Both streams are read before input is written and before the wait, so
                    // neither pipe can fill and block the child.
                    var output = process.StandardOutput.ReadToEndAsync();
                    var errors = process.StandardError.ReadToEndAsync();
                    process.StandardInput.Write("alarms\nquit\n");
                    // Closing standard input marks the end of the commands.
                    process.StandardInput.Close();
                    Assert.True(process.WaitForExit(60000), "the start did not end");
                    var text = await output + await errors;
                    Assert.Contains("exposure blocked by the environment", text);
                    Assert.Contains("alarm 8000 [Alarm]", text);
                    // Only the text after "ready" is searched, so [8000] must appear in the alarms
                    // listing. IndexOf returns −1 when "ready" is missing, and Substring then
                    // throws.
                    Assert.Contains("[8000]", text.Substring(text.IndexOf("ready")));
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
