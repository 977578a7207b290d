/*
 * Writes trace lines to a text file opened once, in the constructor, under an exposures folder of
 * the logs path. Every public method locks the instance and checks a closed flag, so lines from
 * several threads are written one at a time and anything logged after Close is dropped. Error,
 * Warn and Info write only when their flag is set in TraceLevel; the Write overloads and
 * TraceBegin/TraceEnd ignore the level. TraceBegin starts a named XTimer, and the matching
 * TraceEnd removes it to report the elapsed time.
 */
using System;
using System.IO;
using System.Text;
using Zennenex.Kernal.Core;
using Zennenex.Kernal.Utity;
using Zennenex.Product;

namespace Zennenex.Services.Workflow {
    public class ExposureTraceFile : IExposureTrace {
        /// <summary>
        /// The default enables Error, Warning and Info together; a narrower combination silences
        /// the rest, and TraceLevel can still be changed later.
        /// </summary>
        public ExposureTraceFile(string fileName, TraceLevel level = TraceLevel.Error | TraceLevel.Warning | TraceLevel.Info) {
            this.TraceLevel = level;
            this.CreateFile(fileName);
        }

        private void CreateFile(string logName) {
            string path = string.Format("{0}//exposures//", FileSystem.LogsPath);
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);

            // Each listed character, ASCII or full-width, is removed from the name, so "run[1]:a"
            // becomes "run1a".
            string[] invalidChars = new string[]{ "?","？","、","[","]","{","}",":","<",">","|","\\","#","(","（",")","）","+","_","+","'","&","^","!","~",";","，",",","。","】","【","|","/"};
            foreach (string c in invalidChars) {
                if (logName.Contains(c))
                    logName = logName.Replace(c, string.Empty);
            }

            // The timestamp stops at seconds, so two instances with the same cleaned name created
            // within one second open the same file, and FileMode.Append makes the second add to
            // it.
            string filePath = string.Format("{0}\\{1}{2:yyyyMMdd.HHmmss}.txt", path, logName, XTimer.Now);
            // AutoFlush pushes every line to disk as it is written, so the log holds everything up
            // to a crash without an explicit flush. The file is shared for writing, so a second
            // open of the same file while the first is still open appends too.
            _streamWriter = new StreamWriter(new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.Default) { AutoFlush = true };
        }

        public TraceLevel TraceLevel { get; set; }

        public void Error(string sender, string format, params object[] args) {
            lock (this) {
                if(this._closed)
                    return;

                if (!this.TraceLevel.HasFlag(TraceLevel.Error))
                    return;

                // Formatting runs inside the lock, so placeholders that do not match args throw
                // here and nothing is written.
                this._streamWriter.WriteLine("{0} [{1}] {2}:{3}", XTimer.DateTimeText, TraceLevel.Error, sender, string.Format(format, args));
            }
        }

        public void Error(string sender, string msg, System.Exception ex) {
            lock (this) {
                if(this._closed)
                    return;

                if (!this.TraceLevel.HasFlag(TraceLevel.Error))
                    return;

                this._streamWriter.WriteLine("{0} [{1}] {2}:{3}--{4}", XTimer.DateTimeText, TraceLevel.Error, sender, msg, ex);
            }
        }

        public void Warn(string sender, string format, params object[] args) {
            lock (this) {
                if(this._closed)
                    return;

                if (!this.TraceLevel.HasFlag(TraceLevel.Warning))
                    return;

                this._streamWriter.WriteLine("{0} [{1}] {2}:{3}", XTimer.DateTimeText, TraceLevel.Warning, sender, string.Format(format, args));
            }
        }

        public void Info(string sender, string format, params object[] args) {
            lock (this) {
                if(this._closed)
                    return;

                if (!this.TraceLevel.HasFlag(TraceLevel.Info))
                    return;

                this._streamWriter.WriteLine("{0} [{1}] {2}:{3}", XTimer.DateTimeText, TraceLevel.Info, sender, string.Format(format, args));
            }
        }

        public void Write(string msg) {
            lock (this) {
                if(this._closed)
                    return;

                this._streamWriter.WriteLine(msg);
            }
        }

        /// <summary>
        /// NaN marks "no duration"; any other value, zero included, is printed with two decimals.
        /// </summary>
        public void Write(string sender, string message, double span = double.NaN) {
            lock (this) {
                string msg = null;
                if (!double.IsNaN(span))
                    msg = string.Format("{0} [TIME] {1}, {2}.耗时:{3:F2} ms", XTimer.DateTimeText, sender, message, span);
                else
                    msg = string.Format("{0} [TIME] {1}, {2}", XTimer.DateTimeText, sender, message);
                // The closed check happens in Write(string), which takes the same lock again;
                // Monitor locks are re-entrant, so this does not deadlock.
                this.Write(msg);
            }
        }

        public void Write(StringBuilder msg) {
            lock (this) {
                if(this._closed)
                    return;

                this._streamWriter.WriteLine(msg.ToString());
            }
        }

        /// <summary>
        /// The level is tested before the closed flag here, unlike the other overloads; either
        /// failing returns without writing, so the outcome is the same.
        /// </summary>
        public void Error(string sender, System.Exception ex) {
            lock (this) {
                if (!this.TraceLevel.HasFlag(TraceLevel.Error))
                    return;

                if(this._closed)
                    return;

                this._streamWriter.WriteLine("{0} [{1}] {2}:{3}", XTimer.DateTimeText, TraceLevel.Error, sender, ex);
            }
        }

        public void Close() {
            lock (this) {
                // Setting the flag under the lock means any caller waiting for the lock sees it
                // and returns instead of writing to the closed stream.
                _closed = true;
                _streamWriter.Close();
            }
        }

        public void TraceBegin(string timer, string sender, string format, params object[] args) {
            lock (this) {
                if(this._closed)
                    return;

                // The timer name is the key TraceEnd must pass to get the elapsed time.
                XTimer.SetTimer(timer);
                this._streamWriter.WriteLine("{0} {1}, {2}", XTimer.DateTimeText, sender, string.Format(format, args));
            }
        }

        public void TraceEnd(string timer, string sender, string format, params object[] args) {
            lock (this) {
                if(this._closed)
                    return;

                double span = XTimer.RemoveTimer(timer);
                string s = string.Format(format, args);

                // When RemoveTimer returns -1, no line is written, though the message was already
                // formatted.
                if (span != -1) {
                    this._streamWriter.WriteLine("{0} {1}, {2}。耗时：{3} ms", XTimer.DateTimeText, sender, s, span);
                }
            }
        }

        private bool _closed = false;
        private StreamWriter _streamWriter;
    }
}
