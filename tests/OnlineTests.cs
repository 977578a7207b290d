/*
 * Drives online mode against StubPlcController. Online wraps each scenario: it switches OnlineMode
 * on, collects MessageManager messages for Count, and afterwards stops any run and restores run
 * mode, ValveAuto, the NG board cache, the transfer check switch and the PLC board numbers.
 * StartOnline loads DEMO-2S and starts it. Tests then feed boards with "sim plc" commands and
 * watch the table's line in the PLC's Describe text. The refusal tests change one PLC
 * precondition, call Refused, and undo the change in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Xunit;
using Zennenex.Kernal.Messages;
using Zennenex.Kernal.Utity;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Services.OnlineFlow;
using Zennenex.Services.Workflow;
using Zennenex.Stubs.Devices;

namespace Zennenex.Tests
{
    /// <summary>Online mode: the loader line's PLC feeds the tables through OnlineFlow.</summary>
    [Collection("machine")]
    public class OnlineTests : IDisposable
    {
        private readonly MachineFixture _machine;
        private readonly ShippedJobs _jobsFile = new ShippedJobs();
        /// <summary>
        /// xUnit builds a new test instance for each test, so the first PLC stub is looked up and a
        /// fresh message queue is made per test.
        /// </summary>
        private readonly StubPlcController _plc = PluginHelper.QueryPlugins<StubPlcController>().First();
        private readonly ConcurrentQueue<string> _messages = new ConcurrentQueue<string>();

        public OnlineTests(MachineFixture machine)
        {
            _machine = machine;
        }

        public void Dispose()
        {
            _jobsFile.Dispose();
        }

        /// <summary>
        /// Runs the action with online mode on and the flow's messages collected; afterwards stops
        /// any run, waits for both loops to end and restores what the online check switched.
        /// </summary>
        private void Online(Action action)
        {
            var runMode = SystemConfiguration.Instance.RunMode;
            var valveAuto = JudgeConfiguration.Instance.ValveAuto;
            // The empty default applies when nothing is cached yet.
            var ngBoards = Cache.Get("DownNGBoardIndex", string.Empty);
            EventHandler<MessageEventArgs> collect = (s, e) => _messages.Enqueue(e.Message);
            MessageManager.MessageShown += collect;
            // PopulateObject sets only OnlineMode on the existing singleton rather than replacing
            // it.
            JsonConvert.PopulateObject("{ \"OnlineMode\": true }", OnlineConfiguration.Instance);
            try
            {
                action();
            }
            finally
            {
                // A stop is sent only when some table is running; the refusal tests never start
                // one.
                if (TableManager.Instance.Tables.Any(t => t.IsRunning))
                {
                    _machine.Run("stop");
                    // The online loops withdraw their board requests as they end.
                    Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => !t.IsRunning && Signals(t.Name).Contains("askBoard=False")), 60000), "timed out");
                }
                MessageManager.MessageShown -= collect;
                JsonConvert.PopulateObject("{ \"OnlineMode\": false }", OnlineConfiguration.Instance);
                SystemConfiguration.Instance.RunMode = runMode;
                JudgeConfiguration.Instance.ValveAuto = valveAuto;
                Cache.Set("DownNGBoardIndex", ngBoards);
                // The transfer check switch that the online check may have opened is closed again.
                PluginHelper.QueryPlugins<ISwitchController>().First().OpenSwitch(SwitchType.移栽机检查, false);
                // Board number 0 is written for every table.
                TableManager.Instance.Tables.ToList().ForEach(t => _plc.SetBoard(t.Name, 0));
            }
        }

        /// <summary>Loads the two-sided job and starts online (the double-sided tables' question answered No).</summary>
        private void StartOnline()
        {
            _machine.Run("load DEMO-2S");
            string text = null;
            Dialogs.Answer(() => text = _machine.Run("start"), "Escape");
            Assert.Contains("start requested", text);
            // Table1 asking for a board shows that the online loop is running.
            Assert.True(Poll.Eventually(() => Signals("Table1").Contains("askBoard=True"), 30000), "timed out");
        }

        /// <summary>The PLC's signals of the table, e.g. "Table1: board=101 askBoard=False result=1 blankComplete=False".</summary>
        private string Signals(string table)
        {
            // Trim removes indentation and any '\r'. A missing line gives an empty string, so
            // Contains checks fail rather than throw.
            return _plc.Describe().Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(table + ":")) ?? string.Empty;
        }

        private int Count(string message)
        {
            // A count of 1 means the flow showed that message exactly once.
            return _messages.Count(m => m.Contains(message));
        }

        [Fact]
        public void OnlineRunPrintsTheLinesBoardHandsItOnAndAsksForTheNext()
        {
            Online(() =>
            {
                StartOnline();
                _machine.Run("sim plc board Table1 101");
                // result=1 is the value the PLC holds after an exposure reported as true.
                Assert.True(Poll.Eventually(() => Signals("Table1").Contains("result=1"), 90000), "timed out");
                Assert.Equal(1, Count("当前板子编号:101"));
                Assert.Equal(1, Count("Table1-曝光完成,写入PLC，曝光结果:True"));
                Assert.Contains("askBoard=False", Signals("Table1"));

                // The flow waits for the unload: a start signal now is not taken for a new board.
                _machine.Run("sim switch Start Table1 on");
                _machine.Run("sim switch Start Table1 off");
                // The pause gives the flow time to react to the start pulse before the count is
                // checked.
                Thread.Sleep(500);
                Assert.Equal(1, Count("Table1-连线启动"));
                Assert.Contains("askBoard=False result=1", Signals("Table1"));

                _machine.Run("sim plc unload Table1");
                // After the unload the table asks again and its result goes back to 0.
                Assert.True(Poll.Eventually(() => Signals("Table1").Contains("askBoard=True result=0"), 10000), "timed out");
                Assert.Equal(1, Count("Table1-移栽机下料完成"));
                // Table2 got no board and still asks for one.
                Assert.Contains("board=0 askBoard=True", Signals("Table2"));
            });
        }

        [Fact]
        public void ABoardNumberZeroIsRefusedAndTheFlowWaitsForTheNextStart()
        {
            var confirms = new ConcurrentQueue<string>();
            EventHandler<MessDialogConfirmEventArgs> record = (s, e) => confirms.Enqueue(e.Title + ": " + e.Content);
            // The confirm event is recorded to see the refusal's title and content.
            OnlineFlow.Instance.MessWaitConfirmEvent += record;
            try
            {
                Online(() =>
                {
                    StartOnline();
                    // The wait sits inside Dialogs.Answer so the refusal's box is answered while
                    // the test polls.
                    Dialogs.Answer(() =>
                    {
                        _machine.Run("sim plc board Table1 0");
                        Assert.True(Poll.Eventually(() => confirms.Count > 0, 30000), "timed out");
                    });
                    // Single also proves the refusal was shown only once.
                    Assert.Equal("禁止启动: 当前移栽机板子编号为0，不允许启动！", confirms.Single());
                    Thread.Sleep(300);
                    // After the refusal the step is waiting for a start again and no board number
                    // was taken.
                    Assert.Equal("等待启动", _machine.Table("Table1").Step);
                    Assert.Equal(0, _machine.Table("Table1").BoardIndex);
                });
            }
            finally
            {
                OnlineFlow.Instance.MessWaitConfirmEvent -= record;
            }
        }

        [Theory]
        [InlineData(PrintProecess.BF)]
        [InlineData(PrintProecess.Failed)]
        public void AnNgBoardIsRecordedAndReportedToTheLine(PrintProecess result)
        {
            // A board the judge marks failed (BF) when its exposure ends, or whose cycle failed. The
            // online loop reads the result after the cycle's 连线结束, and the cycle's next 开始
            // overwrites it: the cycle waits at 结束 for the line to get it.
            Action<ITableConfiguration, string> judge = (t, step) =>
            {
                if (step == "退出") t.PrintProecess = result;
                if (step == "结束") Poll.Eventually(() => Signals(t.Name).Contains("result=2"), 5000);
            };
            var table = _machine.Table("Table1");
            // The handler runs on each step change of Table1 and is removed in finally.
            table.StepChanged += judge;
            try
            {
                Online(() =>
                {
                    StartOnline();
                    // The cache is seeded with ",7" so the test can show the board number
                    // appended: ",7" + ",102".
                    Cache.Set("DownNGBoardIndex", ",7");
                    _machine.Run("sim plc board Table1 102");
                    Assert.True(Poll.Eventually(() => Signals("Table1").Contains("result=2"), 90000), "timed out");
                    Assert.Equal(",7,102", Cache.Get("DownNGBoardIndex", string.Empty));
                    Assert.Equal(1, Count("Table1-曝光完成,写入PLC，曝光结果:False"));
                });
            }
            finally
            {
                table.StepChanged -= judge;
            }
        }

        [Fact]
        public void AnUpstreamMachineHandsAnOkBoardOnUnderItsRecordsId()
        {
            // Up makes the PLC's board number come from the machine's own record rather than from
            // the board fed in.
            JsonConvert.PopulateObject("{ \"PlcLocation\": \"Up\" }", _plc);
            try
            {
                Online(() =>
                {
                    StartOnline();
                    _machine.Run("sim plc board Table1 101");
                    Assert.True(Poll.Eventually(() => Signals("Table1").Contains("result=1"), 90000), "timed out");
                    // The pattern allows a minus sign, so a negative number is parsed and fails
                    // the check below instead of failing the match.
                    var board = int.Parse(Regex.Match(Signals("Table1"), @"board=(-?\d+)").Groups[1].Value);
                    Assert.True(board > 0, Signals("Table1"));
                    Assert.Equal(board, _machine.Table("Table1").BoardIndex);
                });
            }
            finally
            {
                // The test puts back Down as the PLC's location.
                JsonConvert.PopulateObject("{ \"PlcLocation\": \"Down\" }", _plc);
            }
        }

        [Fact]
        public void OnlineIsRefusedWithoutAnUpOrDownPlc()
        {
            // None is neither Up nor Down.
            JsonConvert.PopulateObject("{ \"PlcLocation\": \"None\" }", _plc);
            try
            {
                Online(() => Assert.Contains("conditions refused", Refused()));
            }
            finally
            {
                JsonConvert.PopulateObject("{ \"PlcLocation\": \"Down\" }", _plc);
            }
        }

        [Fact]
        public void OnlineIsRefusedWhileTheVerticalCheckAlarmIsOn()
        {
            // The stub PLC raises its alarm, which must make online refuse.
            _machine.Run("sim plc alarm on");
            try
            {
                Online(() => Assert.Contains("conditions refused", Refused()));
            }
            finally
            {
                _machine.Run("sim plc alarm off");
            }
        }

        [Fact]
        public void OnlineIsRefusedWhenTheScalePairsDoNotCoverEveryTable()
        {
            var replace = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            // The current pairs are serialized first so finally can restore them.
            var scales = JsonConvert.SerializeObject(new { _plc.PlcScales });
            // Replace makes PopulateObject swap the list instead of adding to the existing one;
            // Take(1) keeps a single pair.
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(new { PlcScales = _plc.PlcScales.Take(1) }), _plc, replace);
            try
            {
                Online(() => Assert.Contains("conditions refused", Refused()));
            }
            finally
            {
                JsonConvert.PopulateObject(scales, _plc, replace);
            }
        }

        /// <summary>The online command, its refusal's message box answered.</summary>
        private string Refused()
        {
            string text = null;
            // The refusal shows a message box, which Dialogs.Answer dismisses so the command
            // returns.
            Dialogs.Answer(() => text = _machine.Run("online"));
            // A refusal comes before the check switches anything.
            Assert.False(PluginHelper.QueryPlugins<ISwitchController>().First().IsOpen(SwitchType.移栽机检查));
            // The caller checks the returned text for "conditions refused".
            return text;
        }
    }
}
