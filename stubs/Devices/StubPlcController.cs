// Stand-in for the PLC of the loader/unloader line (transfer machines and the upstream exposure
// machine's database). The line's signals come from the start program's `sim plc ...` command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.Database;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Utity;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Plugin.Common.Plugins.PLC;

namespace Zennenex.Stubs.Devices
{
    public class StubPlcController : StubPlugin, IPlcController
    {
        #region State

        /// <summary>Signals of one table's transfer.</summary>
        private class TableSignals
        {
            public int BoardNumber;
            public bool AskBoard;
            public ushort Result;
            public bool BlankComplete;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, TableSignals> _tables = new Dictionary<string, TableSignals>();
        private readonly Dictionary<PlcSwitchType, bool> _signals = new Dictionary<PlcSwitchType, bool>();
        private readonly List<string> _messages = new List<string>();
        private ushort _ldiStatus;

        private TableSignals Table(string platformName)
        {
            if (!_tables.TryGetValue(platformName, out var t))
                _tables[platformName] = t = new TableSignals();
            return t;
        }

        /// <summary>False (with LastErrMsg set) while the PLC is not connected.</summary>
        private bool Connected()
        {
            if (Initialized)
                return true;
            LastErrMsg = Name + " not connected";
            return false;
        }

        #endregion

        #region IPlugin

        public override void Initialize()
        {
            if (PlcSwitchs.Any(s => s.SwitchType != SwitchType.垂直检测))
                throw new InvalidDataException("PlcSwitchs holds only 垂直检测 signals");
            Initialized = true;
        }

        #endregion

        #region Settings

        [JsonProperty]
        public PlcLocation PlcLocation { get; private set; }

        [JsonProperty]
        public List<PlcAddr> PlcAddrs { get; private set; } = new List<PlcAddr>();

        [JsonProperty]
        public List<PlcScale> PlcScales { get; private set; } = new List<PlcScale>();

        [JsonProperty]
        public List<SwitchInfo> PlcSwitchs { get; private set; } = new List<SwitchInfo>();

        /// <summary>The upstream machine's configs folder (its jobs.json and produceinfo.json), relative to configs/.</summary>
        [JsonProperty]
        public string UpstreamConfigs { get; private set; } = "upstream";

        /// <summary>Start type the transfer reports: 1 exposure, 2 automatic calibration.</summary>
        [JsonProperty]
        public int StartType { get; private set; } = 1;

        #endregion

        #region IPlcController

        public string LastErrMsg { get; private set; } = string.Empty;

        public event EventHandler<PlcSwitchControllerStatusChangedEventArgs> OnSwitchControllerStatusChanged;

        public int ReadLayerNum(string platformName)
        {
            lock (_lock)
            {
                return Connected() ? Table(platformName).BoardNumber : -1;
            }
        }

        public bool WriteLayerNum(string platformName, int boardNumber)
        {
            lock (_lock)
            {
                if (!Connected()) return false;
                Table(platformName).BoardNumber = boardNumber;
                return true;
            }
        }

        public bool TellLayerResult(string platformName, ushort result)
        {
            lock (_lock)
            {
                if (!Connected()) return false;
                var t = Table(platformName);
                t.Result = result;
                // Clearing the result acknowledges the finished unload.
                if (result == 0) t.BlankComplete = false;
                return true;
            }
        }

        public int ReadBlankComplete(string platformName)
        {
            lock (_lock)
            {
                return Connected() ? (Table(platformName).BlankComplete ? 1 : 0) : -1;
            }
        }

        public int ReadStartType()
        {
            lock (_lock)
            {
                return Connected() ? StartType : -1;
            }
        }

        public void AskBoard(string platformName, bool value)
        {
            lock (_lock)
            {
                if (!Connected()) throw new IOException(LastErrMsg);
                Table(platformName).AskBoard = value;
            }
        }

        public void WriteLDIStatus(ushort status)
        {
            lock (_lock)
            {
                if (!Connected()) throw new IOException(LastErrMsg);
                _ldiStatus = status;
            }
        }

        public void NormalInfo(string message)
        {
            Record("INFO", message);
        }

        public void ErrorInfo(string message)
        {
            Record("ERROR", message);
        }

        private void Record(string level, string message)
        {
            lock (_lock)
            {
                _messages.Add($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
                if (_messages.Count > 1000) _messages.RemoveAt(0);
            }
            Log.Info(this, $"PLC {level}: {message}");
        }

        public List<T> GetExposureInfo<T>(Func<T, object> key, object value)
        {
            return Records<T>().Where(r => Equals(key(r), value)).ToList();
        }

        public List<T> GetJobInfo<T>(Func<T, object> orderBy)
        {
            return Records<T>().OrderBy(orderBy).ToList();
        }

        /// <summary>Rows of T in the upstream machine's data files, read afresh.</summary>
        private List<T> Records<T>()
        {
            var folder = Path.Combine(FileSystem.ConfigsPath, UpstreamConfigs ?? string.Empty);
            if (typeof(T) == typeof(EntityProduceInfo))
                return JsonStore.Read<List<T>>(Path.Combine(folder, "produceinfo.json"));
            var tables = JsonStore.Read<JobDatabase.Tables>(Path.Combine(folder, "jobs.json"));
            var table = typeof(JobDatabase.Tables).GetProperties().FirstOrDefault(p => p.PropertyType == typeof(List<T>));
            if (table == null)
                throw new NotSupportedException("the upstream database has no table of " + typeof(T).Name);
            return (List<T>)table.GetValue(tables);
        }

        #endregion

        #region Sim inputs

        /// <summary>The transfer puts board <paramref name="number"/> on the table (0 takes it away).</summary>
        public void SetBoard(string table, int number)
        {
            lock (_lock)
            {
                var t = Table(table);
                t.BoardNumber = number;
                t.BlankComplete = false;
            }
        }

        /// <summary>The transfer has taken the exposed board off the table.</summary>
        public void Unload(string table)
        {
            lock (_lock)
            {
                var t = Table(table);
                t.BoardNumber = 0;
                t.BlankComplete = true;
            }
        }

        /// <summary>Vertical-check alarm of the transfer machine (the 垂直检测 signals).</summary>
        public void SetAlarm(bool on)
        {
            lock (_lock)
            {
                PlcSwitchs.Where(s => s.SwitchType == SwitchType.垂直检测).ToList().ForEach(s => s.Opened = on);
            }
        }

        /// <summary>A PLC signal (e.g. the board-cleaning robot alarm); raises the status event when it changes.</summary>
        public void SetSwitch(PlcSwitchType type, bool on)
        {
            lock (_lock)
            {
                if (_signals.TryGetValue(type, out var old) && old == on) return;
                _signals[type] = on;
            }
            OnSwitchControllerStatusChanged?.Invoke(this, new PlcSwitchControllerStatusChangedEventArgs(
                new List<PlcSwitchInfo> { new PlcSwitchInfo { SwitchType = type, Opened = on } }));
        }

        /// <summary>The line's signals, for the sim command to print.</summary>
        public string Describe()
        {
            lock (_lock)
            {
                var tables = _tables.Select(t => $"{t.Key}: board={t.Value.BoardNumber} askBoard={t.Value.AskBoard} result={t.Value.Result} blankComplete={t.Value.BlankComplete}");
                var alarm = PlcSwitchs.Any(s => s.SwitchType == SwitchType.垂直检测 && s.Opened);
                return $"{Name} location={PlcLocation} ldiStatus={_ldiStatus} startType={StartType} alarm={alarm}"
                    + string.Concat(_signals.Select(s => $" {s.Key}={s.Value}"))
                    + string.Concat(tables.Select(t => Environment.NewLine + "  " + t))
                    + (_messages.Count > 0 ? Environment.NewLine + "  last message: " + _messages.Last() : string.Empty);
            }
        }

        #endregion
    }
}
