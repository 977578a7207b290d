// Stand-in for the factory message-queue link (MQTT client of Zennenex.MsgQueue). No MQTT
// client library is served for net48, so this class keeps the link's state in memory: what the
// machine publishes is recorded and reported through MessagePublished, and messages from the
// factory (or from the other exposure machine of a line) come in through Deliver, which the
// start program's "sim mq <topic> <text>" command calls.
using System;
using System.Collections.Concurrent;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Logs;
using Zennenex.Product;

namespace Zennenex.MsgQueue
{
    public enum TopicName
    {
        /// <summary>
        /// Stop the downstream machine's exposure.
        /// </summary>
        DOWNEXPSTOP,

        /// <summary>
        /// Load the job whose name is the message text.
        /// </summary>
        LOADJOB,

        /// <summary>
        /// Scale values sent to the downstream machine.
        /// </summary>
        自动同步涨缩值
    }

    /// <summary>
    /// Scale change carried by the scale synchronisation topic.
    /// </summary>
    public class ChangeSize
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
    }

    public class MQTT
    {
        private readonly ConcurrentDictionary<TopicName, BlockingCollection<string>> _replies = new ConcurrentDictionary<TopicName, BlockingCollection<string>>();

        private MQTT()
        {
        }

        public static MQTT Instance { get; } = new MQTT();

        /// <summary>
        /// Link to the broker is up (the stand-in starts connected).
        /// </summary>
        public bool Connected { get; set; } = true;

        /// <summary>
        /// How long WaitMsgReturn waits for the answer to a publish.
        /// </summary>
        public int ReplyTimeoutMs { get; set; } = 10000;

        /// <summary>
        /// A load-job request arrived; the argument is the job name.
        /// </summary>
        public event Action<string> AutoLoadJob;

        /// <summary>
        /// The machine published a message (topic, text).
        /// </summary>
        public event Action<TopicName, string> MessagePublished;

        /// <summary>
        /// Publishes text on the topic; the answer expected for it is then collected by
        /// WaitMsgReturn.
        /// </summary>
        public void PublishByFormat(TopicName topic, string text, bool retain)
        {
            if (!Connected)
            {
                Log.Warn(this, $"MQTT not connected, {topic} not sent");
                return;
            }
            _replies[topic] = new BlockingCollection<string>();
            Log.Info(this, $"MQTT publish {topic}{(retain ? " (retain)" : "")}: {text}");
            MessagePublished?.Invoke(topic, text);
        }

        /// <summary>
        /// Waits for the answer to the last publish on the topic. An answer starting with "OK"
        /// is success; any other answer is the peer's error text, returned in msg.
        /// </summary>
        public bool WaitMsgReturn(TopicName topic, out string msg)
        {
            if (!_replies.TryGetValue(topic, out var replies))
            {
                msg = Connected ? "没有等待中的消息" : "MQTT未连接";
                return false;
            }
            if (!replies.TryTake(out var reply, ReplyTimeoutMs))
            {
                _replies.TryRemove(topic, out _);
                msg = "等待回复超时";
                return false;
            }
            _replies.TryRemove(topic, out _);
            msg = reply;
            return reply.StartsWith("OK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A message arrives from the broker. While a publish on the topic waits for its answer
        /// the text is that answer; otherwise a LOADJOB message asks this machine to load the
        /// named job.
        /// </summary>
        public void Deliver(TopicName topic, string text)
        {
            Log.Info(this, $"MQTT receive {topic}: {text}");
            if (_replies.TryGetValue(topic, out var replies))
            {
                replies.Add(text);
                return;
            }
            if (topic == TopicName.LOADJOB && !string.IsNullOrWhiteSpace(text))
            {
                AutoLoadJob?.Invoke(text.Trim());
            }
        }
    }
}
