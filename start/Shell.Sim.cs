using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.MsgQueue;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product.Plugin;
using Zennenex.Stubs.Devices;

namespace Zennenex.Start
{
    /// <summary>
    /// The sim command: the inputs that the real machine gets from the world, given to the device
    /// stand-ins.
    /// </summary>
    public partial class Shell
    {
        private void Sim(string[] args)
        {
            switch (Arg(args, 0, "input").ToLowerInvariant())
            {
                case "servo":
                    // sim servo <axis> on|off: the drive of an axis is enabled or drops out.
                    var axis = Find(PluginHelper.QueryPlugins<IMotionController>().SelectMany(c => c.Axes), a => a.Name, Arg(args, 1, "axis"), "axis");
                    ((StubAxis)axis).SetServo(OnOff(args, 2));
                    _out.WriteLine("axis {0} servo {1}", axis.Name, ((StubAxis)axis).ServoOn ? "on" : "off");
                    break;
                case "mq":
                    // sim mq <topic> <text>: a message arrives from the factory's message queue.
                    var topic = (TopicName)Enum.Parse(typeof(TopicName), Arg(args, 1, "topic"), true);
                    MQTT.Instance.Deliver(topic, string.Join(" ", args.Skip(2)));
                    break;
                case "board":
                    // sim board <table> <dx> <dy> <degrees> <scale>: how the board really lies on
                    // the table, as its alignment cameras see it.
                    var table = FindTable(Arg(args, 1, "table"));
                    var placement = new[] { Number(args, 2, "dx"), Number(args, 3, "dy"), Number(args, 4, "degrees"), Number(args, 5, "scale") };
                    foreach (var camera in new[] { table.CoordAlgnmentLeft.TopCamera, table.CoordAlgnmentRight.TopCamera }.OfType<StubCamera>())
                        camera.BoardPlacement = placement;
                    _out.WriteLine("board on {0} placed at {1}", table.Name, string.Join(" ", placement));
                    break;
                case "sensor":
                    // sim sensor <name> <value> [<name> <value> ...]: readings taken in one poll of the sensor controller.
                    var readings = new List<KeyValuePair<string, double>>();
                    for (var i = 1; i == 1 || i < args.Length; i += 2)
                    {
                        readings.Add(new KeyValuePair<string, double>(Arg(args, i, "sensor"), Number(args, i + 1, "value")));
                    }
                    var sensors = PluginHelper.QueryPlugins<StubSensorController>().FirstOrDefault(c => c.Sensors?.Any(s => s.Name == readings[0].Key) == true)
                        ?? throw new ArgumentException(string.Format("no sensor named '{0}'", readings[0].Key));
                    sensors.SetValues(readings);
                    break;
                case "switch":
                    // sim switch <type> [<table>] on|off: an input (the emergency button, a Start button ...) changes.
                    var type = (SwitchType)Enum.Parse(typeof(SwitchType), Arg(args, 1, "switch"), true);
                    PluginHelper.QueryPlugins<StubSwitchController>().First().SetSwitch(type, args.Length > 3 ? args[2] : string.Empty, OnOff(args, args.Length - 1));
                    break;
                case "laser":
                    // sim laser <name> <temperature> <hours>: the laser head's temperature and its on-time.
                    var laser = Find(PluginHelper.QueryPlugins<StubLaserController>(), l => l.Name, Arg(args, 1, "laser"), "laser");
                    var temperature = Number(args, 2, "temperature");
                    var hours = Number(args, 3, "hours");
                    laser.SetTemperature(temperature);
                    laser.SetUsedHours(hours);
                    break;
                case "dlp":
                    // sim dlp <engine> <temperature>: the temperature a DLP light engine reads.
                    var dlps = PluginHelper.QueryPlugins<StubDlpController>();
                    var engine = Find(dlps.SelectMany(c => c.Engines), d => d.Name, Arg(args, 1, "engine"), "DLP engine");
                    dlps.First(c => c.Engines.Contains(engine)).SetTemperature(engine.ID, Number(args, 2, "temperature"));
                    break;
                case "bled":
                    // sim bled <camera> <x> <y> <diameter>: where the light of the BLED the camera
                    // checks falls, in its alignment coordinates (mm).
                    var seer = Find(PluginHelper.QueryPlugins<StubCamera>(), c => c.Name, Arg(args, 1, "camera"), "camera");
                    seer.BledSpot = new[] { Number(args, 2, "x"), Number(args, 3, "y"), Number(args, 4, "diameter") };
                    _out.WriteLine("bled spot of {0} at {1}", seer.Name, string.Join(" ", seer.BledSpot));
                    break;
                case "plc":
                    SimPlc(args);
                    break;
                default:
                    throw new ArgumentException(string.Format("unknown sim input '{0}'", args[0]));
            }
        }

        /// <summary>
        /// sim plc [board &lt;table&gt; &lt;number&gt; | unload &lt;table&gt; | alarm on|off]: the loader line. A board
        /// put on a table is signalled ready on the table's Start input, as the line is wired.
        /// </summary>
        private void SimPlc(string[] args)
        {
            var plc = PluginHelper.QueryPlugins<StubPlcController>().FirstOrDefault() ?? throw new ArgumentException("no PLC stand-in loaded");
            switch (args.Length > 1 ? args[1].ToLowerInvariant() : string.Empty)
            {
                case "":
                    break;
                case "board":
                    var table = FindTable(Arg(args, 2, "table"));
                    plc.SetBoard(table.Name, (int)Number(args, 3, "board number"));
                    var start = PluginHelper.QueryPlugins<StubSwitchController>().First();
                    start.SetSwitch(SwitchType.Start, table.Name, true);
                    start.SetSwitch(SwitchType.Start, table.Name, false);
                    break;
                case "unload":
                    plc.Unload(FindTable(Arg(args, 2, "table")).Name);
                    break;
                case "alarm":
                    plc.SetAlarm(OnOff(args, 2));
                    break;
                default:
                    throw new ArgumentException(string.Format("unknown plc input '{0}'", args[1]));
            }
            _out.WriteLine(plc.Describe());
        }

        private static bool OnOff(string[] args, int index)
        {
            var value = Arg(args, index, "on|off").ToLowerInvariant();
            if (value != "on" && value != "off")
            {
                throw new ArgumentException(string.Format("'{0}' is not on or off", args[index]));
            }
            return value == "on";
        }
    }
}
