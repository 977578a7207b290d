/*
 * Runs a text command shell over the machine's services, writing every result and error to one
 * TextWriter. Start loads the settings and plugins, hooks printers onto service events and then
 * starts the environment; Stop stops the cycle and then the environment. Execute splits a line
 * into words, finds the first word's handler in a case-insensitive table and hands it the
 * remaining words. Handlers read their arguments through Arg, Number and Find, which throw
 * ArgumentException on bad input. Execute catches those exceptions and prints them, so one bad
 * command does not end the shell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Messages;
using Zennenex.Kernal.Utity;
using Zennenex.MsgQueue;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Job;

namespace Zennenex.Start
{
    /// <summary>
    /// The start program's state and commands. Each command calls the same public service method
    /// that the main window's button would, and prints its result.
    /// </summary>
    public partial class Shell
    {
        /// <summary>
        /// Every handler and event printer writes here, so output and errors share one stream.
        /// </summary>
        private readonly TextWriter _out;
        private readonly Dictionary<string, Action<string[]>> _commands;

        public Shell(TextWriter output)
        {
            _out = output;
            // OrdinalIgnoreCase lets "MOVE" and "move" reach the same handler.
            _commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase)
            {
                { "tables", Tables },
                { "move", Move },
                { "convert", Convert },
                { "sim", Sim },
                { "jobs", Jobs },
                { "load", Load },
                { "unload", Unload },
                { "reprint", Reprint },
                { "edit", Edit },
                { "refresh", Refresh },
                { "alarms", Alarms },
                { "env", Env },
                { "calib", Calib },
                { "start", StartPrint },
                { "stop", StopPrint },
                { "reset", ResetPrint },
                { "test", TestPrint },
                { "mapping", Mapping },
                { "online", OnlineCheck },
            };
        }

        #region start
        /// <summary>
        /// Loads the settings and the device plugins the settings name, initialises them, and
        /// builds the coordinates and tables.
        /// </summary>
        public void Start()
        {
            var system = SystemConfiguration.Instance;
            _out.WriteLine("machine {0}, calibration mode {1}, run mode {2}", system.MachineName, system.Calibmode, system.RunMode);
            // Plugins are loaded from the configs folder's plugins.json before they are
            // initialised; the next line prints whatever InitializePlugins returns.
            PluginHelper.LoadPlugins(Path.Combine(FileSystem.ConfigsPath, "plugins.json"));
            var running = PluginHelper.InitializePlugins();
            _out.WriteLine("plugins running: {0}", running);
            _out.WriteLine("coordinates: {0}, tables: {1}", CoorManager.Instance.Coordinates.Count, TableManager.Instance.Tables.Count);
            // The printers are hooked before StartEnvironment, so events raised while the
            // environment starts are already printed.
            PrintEvents();
            StartEnvironment();
            // The main window's job lists.
            _out.WriteLine("jobs ready: {0}", JobProviderService.Instance.viewModelReadToPrint.Jobs.Count);
        }

        /// <summary>
        /// Prints the events the services raise: alarms, messages, what is published to the
        /// factory's message queue.
        /// </summary>
        private void PrintEvents()
        {
            // These handlers are never removed here, so calling Start twice prints each event
            // twice.
            AlarmHelper.Instance.AlarmAdded += (s, e) => _out.WriteLine("alarm {0} [{1}] {2}", e.ID, e.AlarmLevel, e.Message);
            AlarmHelper.Instance.AlarmRemoved += (s, e) => _out.WriteLine("alarm {0} cleared", e.ID);
            MessageManager.MessageShown += (s, e) => _out.WriteLine("message [{0}] {1}", e.Level, e.Message);
            MQTT.Instance.MessagePublished += (topic, text) => _out.WriteLine("mq publish {0}: {1}", topic, text);
            PrintCycleEvents();
            // Prints "none" when the event fires with no current job.
            JobProviderService.Instance.CurrentJobLoaded += (s, e) => _out.WriteLine("job loaded: {0}", JobProviderService.Instance.CurrentJob?.Name ?? "none");
            PrintAlignmentEvents();
            PrintOnlineEvents();
        }

        public void Stop()
        {
            StopCycle();
            StopEnvironment();
        }
        #endregion

        /// <summary>
        /// Runs one command line; false when the program should end.
        /// </summary>
        public bool Execute(string line)
        {
            // A null line counts as empty. Runs of spaces or tabs give no empty words, so "  move
            // a 1 2" yields four words.
            var words = (line ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            // Unlike the table lookup, this match is case-sensitive, so "QUIT" reports an unknown
            // command.
            if (words[0] == "quit" || words[0] == "exit")
            {
                return false;
            }
            if (!_commands.TryGetValue(words[0], out var command))
            {
                _out.WriteLine("error: unknown command '{0}'", words[0]);
                return true;
            }
            try
            {
                // The handler gets only the arguments; "move a 1 2" passes ["a", "1", "2"].
                command(words.Skip(1).ToArray());
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message when there is one. The shell keeps running
                // after any handler failure.
                _out.WriteLine("error: {0}", ex.InnerException?.Message ?? ex.Message);
            }
            return true;
        }

        #region tables and coordinates
        private void Tables(string[] args)
        {
            foreach (var table in TableManager.Instance.Tables)
            {
                _out.WriteLine("table {0} enable={1} type={2}", table.Name, table.Enable, table.TableType);
                // Lists each table's exposure coordinate and both alignment coordinates.
                foreach (var coordinate in new[] { table.CoordExpose, table.CoordAlgnmentLeft, table.CoordAlgnmentRight })
                {
                    _out.WriteLine("  {0} {1}", coordinate.CoordinateType, DescribeAxes(coordinate));
                }
            }
        }

        private void Move(string[] args)
        {
            // For "move stage 10.5 -3", this gives x = 10.5 and y = -3. The coordinate is then
            // cast to TZCoordinate, and a coordinate of another type throws, which Execute prints.
            var coordinate = Find(CoorManager.Instance.Coordinates, c => c.Name, Arg(args, 0, "coordinate"), "coordinate");
            var x = Number(args, 1, "x");
            var y = Number(args, 2, "y");
            ((TZCoordinate)coordinate).BeginMove(x, y).WaitDone(-1, true);
            _out.WriteLine("moved {0}", DescribeAxes(coordinate));
        }

        private void Convert(string[] args)
        {
            var table = FindTable(Arg(args, 0, "table"));
            var point = new PointD(Number(args, 1, "x"), Number(args, 2, "y"));
            // The same input point goes through both conversions, always against the table's left
            // alignment coordinate.
            var alignment = CoordinatePositionHelper.ConvertExposureToAlignment(table, table.CoordAlgnmentLeft, new PointD(point.X, point.Y));
            _out.WriteLine("exposure {0} -> alignment {1}: {2}", Format(point), table.CoordAlgnmentLeft.Name, Format(alignment));
            var exposure = CoordinatePositionHelper.ConverAlignmentToExposure(table, table.CoordAlgnmentLeft, new PointD(point.X, point.Y));
            _out.WriteLine("alignment {0} {1} -> exposure: {2}", table.CoordAlgnmentLeft.Name, Format(point), Format(exposure));
        }

        /// <summary>
        /// Positions are shown with up to four decimals, so 1.23456 prints as 1.2346. When Z is
        /// null, its name and position print as empty.
        /// </summary>
        private static string DescribeAxes(ICoordinate coordinate)
        {
            var ideal = coordinate.GetIdealPos();
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1}={2:0.####} {3}={4:0.####} {5}={6:0.####} ideal={7}",
                coordinate.Name, coordinate.X.Name, coordinate.X.GetPosition(), coordinate.Y.Name, coordinate.Y.GetPosition(),
                coordinate.Z?.Name, coordinate.Z?.GetPosition(), Format(ideal));
        }
        #endregion

        #region arguments
        private ITableConfiguration FindTable(string name)
        {
            return Find(TableManager.Instance.Tables, t => t.Name, name, "table");
        }

        /// <summary>
        /// Returns the first item whose name matches, ignoring case. When nothing matches, it
        /// throws ArgumentException naming the kind, for example "no table named 'T3'".
        /// </summary>
        private static T Find<T>(IEnumerable<T> items, Func<T, string> name, string wanted, string kind)
        {
            var item = items.FirstOrDefault(i => string.Equals(name(i), wanted, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                throw new ArgumentException(string.Format("no {0} named '{1}'", kind, wanted));
            }
            return item;
        }

        private static string Arg(string[] args, int index, string name)
        {
            // Lets a handler state its arguments in order: a short line fails with "missing y"
            // rather than an index error.
            if (args.Length <= index)
            {
                throw new ArgumentException("missing " + name);
            }
            return args[index];
        }

        private static double Number(string[] args, int index, string name)
        {
            // Parsing uses the invariant culture with Float style, so "1.5" and "1e3" (1000)
            // parse, but "1,5" fails whatever the machine's locale.
            if (!double.TryParse(Arg(args, index, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                throw new ArgumentException(string.Format("'{0}' is not a number ({1})", args[index], name));
            }
            return value;
        }

        private static string Format(PointD p)
        {
            // Uses the same four-decimal invariant format as DescribeAxes, so points and axis
            // positions read alike.
            return string.Format(CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####})", p.X, p.Y);
        }
        #endregion
    }
}
