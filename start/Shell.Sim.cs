using System;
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
                case "switch":
                    // sim switch <type> [<table>] on|off: a button, the emergency button or a fan
                    // feedback changes; without a table it is a machine-wide input.
                    var type = (SwitchType)Enum.Parse(typeof(SwitchType), Arg(args, 1, "switch type"), true);
                    var platform = args.Length > 3 ? FindTable(args[2]).Name : string.Empty;
                    var on = OnOff(args, args.Length - 1);
                    PluginHelper.QueryPlugins<ISwitchController>().OfType<StubSwitchController>().First().SetSwitch(type, platform, on);
                    _out.WriteLine("switch {0} {1} {2}", type, platform, on ? "on" : "off");
                    break;
                default:
                    throw new ArgumentException(string.Format("unknown sim input '{0}'", args[0]));
            }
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
