using System;
using System.Diagnostics;
using System.Threading;

namespace Zennenex.Tests
{
    /// <summary>
    /// Answers the message boxes the code shows (under Xvfb) with the default button, as an
    /// operator would, while the action runs: `xdotool key Return` every 300 ms (Escape answers No).
    /// </summary>
    internal static class Dialogs
    {
        public static void Answer(Action action, string key = "Return")
        {
            using (var done = new ManualResetEvent(false))
            {
                var answerer = new Thread(() =>
                {
                    while (!done.WaitOne(300))
                    {
                        using (var p = Process.Start(new ProcessStartInfo("xdotool", "key " + key) { UseShellExecute = false }))
                        {
                            p.WaitForExit();
                        }
                    }
                }) { IsBackground = true };
                answerer.Start();
                try
                {
                    action();
                }
                finally
                {
                    done.Set();
                    answerer.Join();
                }
            }
        }
    }
}
