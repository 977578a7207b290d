// Stand-in for the machine's motor-driven loading door with its closed-and-locked sensor.
using System.Threading;
using Newtonsoft.Json;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins.Door;

namespace Zennenex.Stubs.Devices
{
    public class StubDoorController : StubPlugin, IDoorController
    {
        private readonly object _lock = new object();
        private int _move;

        /// <summary>Time the door takes to open or close.</summary>
        [JsonProperty]
        public int MoveTimeMs { get; private set; } = 1000;

        public DoorStatus Status { get; private set; } = DoorStatus.Normal;

        public ZennenexHandle Open()
        {
            return Move(DoorStatus.Opened);
        }

        public ZennenexHandle Close()
        {
            return Move(DoorStatus.Normal);
        }

        /// <summary>Moves towards the target; a later command takes over a move still running.</summary>
        private ZennenexHandle Move(DoorStatus target)
        {
            int move;
            lock (_lock)
            {
                move = ++_move;
                if (Status != target) Status = DoorStatus.Moving;
            }
            return ZennenexHandle.StartNew(() =>
            {
                if (Status == target) return;
                Thread.Sleep(MoveTimeMs);
                lock (_lock)
                {
                    if (move == _move) Status = target;
                }
            });
        }
    }
}
