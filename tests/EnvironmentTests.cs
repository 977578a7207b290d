/*
 * Exercises the environment and safety services through the one machine that the "machine"
 * collection shares. Each test changes readings, switches, run mode or table statuses, either
 * through the shell's "sim" commands or by writing properties directly. It then checks the text
 * the command printed, AlarmHelper's current alarms, or the switch states. The machine's own
 * timers write lamps and raise events, so anything that depends on them is awaited with
 * Poll.Eventually rather than read once. Because the machine is shared, every test puts back what
 * it changed in a finally block, so the next test starts from normal readings, no leftover alarms
 * and Normal tables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Services.Alarm;
using Zennenex.Services.Environment;
using Zennenex.Stubs.Devices;

namespace Zennenex.Tests
{
    /// <summary>
    /// The background services the start sets going: environment list and limits, temperature and
    /// humidity alarms, power-off protection, emergency stop and tower light.
    /// </summary>
    [Collection("machine")]
    public class EnvironmentTests
    {
        /// <summary>
        /// One fixture instance serves every test of the collection, so its state carries over from
        /// test to test.
        /// </summary>
        private readonly MachineFixture _machine;

        public EnvironmentTests(MachineFixture machine)
        {
            _machine = machine;
        }

        #region helpers
        /// <summary>
        /// An empty table matches only switches whose PlatformName is empty, such as the tower
        /// lamps and the buzzer. Single throws unless exactly one switch matches, so each type and
        /// table pair must name exactly one switch.
        /// </summary>
        private static bool Lamp(SwitchType type, string table = "")
        {
            return PluginHelper.QueryPlugin<ISwitchController>().Switches.Single(s => s.SwitchType == type && s.PlatformName == table).Opened;
        }

        /// <summary>
        /// The statuses are only written onto the table configurations; lamps change when the
        /// status timer or an explicit CheckMachineStatus reads them.
        /// </summary>
        private void SetStatus(MachineStatus table1, MachineStatus table2)
        {
            _machine.Table("Table1").MachineStatus = table1;
            _machine.Table("Table2").MachineStatus = table2;
        }

        /// <summary>
        /// Both tables back to Normal; waits for the status timer to light the tower green and for
        /// the buzzer loop to end (it finishes a beep it began), so that no lamp changes later.
        /// </summary>
        private void BackToNormal()
        {
            SetStatus(MachineStatus.Normal, MachineStatus.Normal);
            Assert.True(Poll.Eventually(() => Lamp(SwitchType.OutputResetLED) && !Lamp(SwitchType.OutputStopLED) && !Lamp(SwitchType.OutputQuasiStopLED)
                && new[] { "Table1", "Table2" }.All(t => Lamp(SwitchType.OutputWorkLED, t) && !Lamp(SwitchType.OutputAlarmLED, t)), 2000));
            Thread.Sleep(1100);
            Assert.True(Poll.Eventually(() => !Lamp(SwitchType.OutputBeep), 1500));
        }

        /// <summary>Puts the room back in its limits and releases the alarms the readings raised.</summary>
        private void RestoreRoom()
        {
            // 22 and 50 lie strictly between the values that raise alarms in
            // TheLimitsAreInclusiveAndOnlyValidReadingsCount (18 and 26, 30 and 65). The chiller
            // at 20 is inside 15..25, and 22 − 20 = 2 is under IceLimitToEnvironment (5), so
            // neither power-off alarm stays raised.
            _machine.Run("sim sensor 环境温度 22 环境湿度 50 冰水机温度 20");
            // Removing 8001 and 8002 here keeps an alarm that one test raised from showing in the
            // next test's output or alarm list.
            AlarmHelper.Instance.Remove(this, 8001, 8002);
        }
        #endregion

        [Fact]
        public void TheEnvironmentRowsFollowTheDmdProbeTheLaserAndTheDlpPolling()
        {
            try
            {
                // The DMD probe and the laser rows change as soon as their sim command runs, so
                // env can be read right away; only the DLP rows below need polling.
                _machine.Run("sim sensor DMD0温度 33.5");
                _machine.Run("sim laser Laser 31 100");
                var text = _machine.Run("env");
                Assert.Contains("DMD0温度: 33.50 ℃", text);
                Assert.Contains("Laser温度: 31.00 ℃", text);
                // The expected usage text matches 100 split as 4 × 24 + 4.
                Assert.Contains("Laser使用时长: 4天4时", text);

                // The DLP rows are read by the polling loop every SensorRefreshDuration (1 s).
                _machine.Run("sim dlp DLP1 28");
                // The failure message runs env again, so a timeout shows the rows as they stood at
                // the end.
                Assert.True(Poll.Eventually(() => _machine.Run("env").Contains("DLP1: 28.00 ℃"), 3000), _machine.Run("env"));
            }
            finally
            {
                // All four readings go back to 25 (laser usage 0) so later env listings start from
                // the same values.
                _machine.Run("sim sensor DMD0温度 25");
                _machine.Run("sim laser Laser 25 0");
                _machine.Run("sim dlp DLP1 25");
            }
        }

        [Fact]
        public void ThePowerOffSensorsRaise7306OutOfTheirLimitsAnd7307ForTheChillerGap()
        {
            try
            {
                // The chiller is outside its own limits (15..25).
                var text = _machine.Run("sim sensor 冰水机温度 25.5");
                // The trailing bracket matches only the raising line, never the "alarm 7306
                // cleared" line.
                Assert.Contains("alarm 7306 [", text);
                Assert.Contains("environment status out of limits", text);

                // Both within their limits, but 25 - 19 is more than IceLimitToEnvironment (5).
                text = _machine.Run("sim sensor 环境温度 25 冰水机温度 19");
                Assert.Contains("alarm 7306 cleared", text);
                Assert.Contains("alarm 7307 [", text);

                text = _machine.Run("sim sensor 环境温度 22 冰水机温度 20");
                Assert.Contains("alarm 7307 cleared", text);
                Assert.Contains("environment status ok", text);
                // The alarm list itself is checked, not just the printed clear lines, so neither
                // alarm may linger in AlarmHelper.
                Assert.DoesNotContain(AlarmHelper.Instance.CurrentAlarms, a => a.ID == 7306 || a.ID == 7307);
            }
            finally
            {
                RestoreRoom();
            }
        }

        /// <summary>
        /// Each row gives the sensor, a reading outside its limit, a further reading still outside,
        /// a reading back inside, and the alarm ID expected.
        /// </summary>
        [Theory]
        [InlineData("环境温度", 30, 31, 22, 8001)]
        [InlineData("环境湿度", 70, 75, 50, 8002)]
        public void AnExcursionRaisesItsAlarmOnceAndItsEndReleasesExposure(string sensor, double outside, double further, double inside, int alarm)
        {
            try
            {
                // FormattableString.Invariant keeps the decimal point in the command whatever the
                // current culture; 100.5 must not become 100,5.
                var text = _machine.Run(FormattableString.Invariant($"sim sensor {sensor} {outside}"));
                Assert.Contains($"alarm {alarm} [Alarm]", text);
                Assert.Contains("exposure blocked by the environment", text);

                text = _machine.Run(FormattableString.Invariant($"sim sensor {sensor} {further}"));
                // The second out-of-limit reading prints neither the alarm nor any exposure line:
                // an excursion is reported once, when it begins.
                Assert.DoesNotContain($"alarm {alarm} [", text);
                Assert.DoesNotContain("exposure", text);
                // The power-off limits' alarm stays raised too, neither cleared nor raised again.
                Assert.DoesNotContain("alarm 7306", text);

                // Only the return inside the limit prints the release.
                Assert.Contains("exposure released by the environment", _machine.Run(FormattableString.Invariant($"sim sensor {sensor} {inside}")));
            }
            finally
            {
                RestoreRoom();
            }
        }

        /// <summary>
        /// A reading equal to a limit value (26 or 18, 65 or 30) raises the alarm. Readings beyond
        /// the accepted range (−0.5 or 100.5 for temperature, 9.5 or 100.5 for humidity) raise
        /// nothing.
        /// </summary>
        [Theory]
        [InlineData("环境温度", 26, true)]
        [InlineData("环境温度", 18, true)]
        [InlineData("环境温度", 100.5, false)]
        [InlineData("环境温度", -0.5, false)]
        [InlineData("环境湿度", 65, true)]
        [InlineData("环境湿度", 30, true)]
        [InlineData("环境湿度", 9.5, false)]
        [InlineData("环境湿度", 100.5, false)]
        public void TheLimitsAreInclusiveAndOnlyValidReadingsCount(string sensor, double value, bool raises)
        {
            try
            {
                var text = _machine.Run(FormattableString.Invariant($"sim sensor {sensor} {value}"));
                // The sensor name picks the alarm ID: 8001 for temperature, 8002 for humidity.
                Assert.Equal(raises, text.Contains(sensor == "环境温度" ? "alarm 8001 [" : "alarm 8002 ["));
            }
            finally
            {
                RestoreRoom();
            }
        }

        [Fact]
        public void ARowWithoutItsSensorModuleOrLaserReportsStatus0()
        {
            // Each of the three row types is built with a null source and must report Status 0
            // rather than throw.
            Assert.Equal(0, new EnvironmentData(null).Status);
            Assert.Equal(0, new DlpEnvironmentData(null).Status);
            Assert.Equal(0, new LaserEnvironmentData(null).Status);
        }

        [Fact]
        public void ADmdProbeRaisesNoEnvironmentAlarm()
        {
            try
            {
                // Not even a line containing "alarm" may be printed for the DMD probe, even at 60.
                Assert.DoesNotContain("alarm", _machine.Run("sim sensor DMD0温度 60"));
            }
            finally
            {
                _machine.Run("sim sensor DMD0温度 25");
            }
        }

        [Fact]
        public void TheWatchdogGetsHeartbeatsAndManualModeClosesTheProtection()
        {
            var watchDog = PluginHelper.QueryPlugin<StubWatchDog>();
            // long.Parse throws when Describe has no heartBeats= field, because the failed match's
            // group value is empty.
            Func<long> beats = () => long.Parse(Regex.Match(watchDog.Describe(), @"heartBeats=(\d+)").Groups[1].Value);
            var before = beats();
            Assert.Contains("running=True", watchDog.Describe());
            // A count that rises within 3 s shows heartbeats are sent repeatedly, not only at
            // start.
            Assert.True(Poll.Eventually(() => beats() > before, 3000), watchDog.Describe());

            var mode = SystemConfiguration.Instance.RunMode;
            try
            {
                // In Manual mode AcsPowerAlarm returns false and the watchdog is unloaded and
                // stopped.
                SystemConfiguration.Instance.RunMode = RunMode.Manual;
                Assert.False(TemperatureAndHumidityAlarmService.Instance.AcsPowerAlarm());
                Assert.Contains("loaded=False running=False", watchDog.Describe());
            }
            finally
            {
                SystemConfiguration.Instance.RunMode = mode;
            }
            // After the saved mode is restored, the same call returns true and the watchdog runs
            // again. This assumes the saved mode was not Manual.
            Assert.True(TemperatureAndHumidityAlarmService.Instance.AcsPowerAlarm());
            Assert.Contains("running=True", watchDog.Describe());
        }

        [Fact]
        public void AMissingRelayVoltageIsShownToTheOperatorAndRefused()
        {
            var relay = PluginHelper.QueryPlugin<StubRelayController>();
            // This clears the relay input named in the data while the power check runs.
            relay.SetInput("激光器电源", false);
            try
            {
                // result starts true, so a false result proves the call returned false.
                var result = true;
                // The check shows a message box, which Dialogs.Answer dismisses with Return so the
                // call can return.
                Dialogs.Answer(() => result = TemperatureAndHumidityAlarmService.Instance.AcsPowerAlarm());
                Assert.False(result);
            }
            finally
            {
                relay.SetInput("激光器电源", true);
            }
        }

        [Fact]
        public void TheEmergencyButtonFlashesTheResetButtonAndTheCountdownStartsOnRelease()
        {
            // The event is raised on the machine's threads while the test polls, hence a
            // concurrent queue.
            var texts = new ConcurrentQueue<string>();
            EventHandler<ButtonEMOStatusEventArgs> handler = (s, e) => texts.Enqueue(e.Text);
            EMOAlarmService.Instance.ButtonEMOStatus += handler;
            try
            {
                // The button's alarm (level D) marks the tables EMG, which the status timer takes for an EMO.
                _machine.Run("sim switch EmergencyButton off");
                Assert.True(Poll.Eventually(() => texts.Contains("急停复位"), 3000));
                // While the button is still pressed, the countdown text must not have appeared
                // yet.
                Assert.DoesNotContain("回零等待(20)", texts);

                _machine.Run("sim switch EmergencyButton on");
                // On failure the message lists every text received, in order.
                Assert.True(Poll.Eventually(() => texts.Contains("回零等待(20)"), 4000), string.Join(",", texts));
            }
            finally
            {
                EMOAlarmService.Instance.ButtonEMOStatus -= handler;
                // The button is released again in case the test failed while it was pressed.
                _machine.Run("sim switch EmergencyButton on");
                // The pressed button cut the drives' power: the operator powers them again.
                foreach (var axis in PluginHelper.QueryPlugins<StubMotionController>().SelectMany(c => c.Axes))
                {
                    // Servo power is switched back on for every axis of every stub motion
                    // controller.
                    axis.SetServo(true);
                }
                // Alarm 1000 is removed with the test as owner before the tables return to Normal.
                AlarmHelper.Instance.Remove(this, 1000);
                BackToNormal();
            }
        }

        /// <summary>
        /// Each row gives the two table statuses, the one tower lamp expected lit, and whether each
        /// table's work lamp is on; its alarm lamp is the opposite.
        /// </summary>
        [Theory]
        [InlineData(MachineStatus.Alarming, MachineStatus.Configure, SwitchType.OutputStopLED, false, false)]
        [InlineData(MachineStatus.Alarming, MachineStatus.Alarming, SwitchType.OutputStopLED, false, false)]
        [InlineData(MachineStatus.Printing, MachineStatus.Alarming, SwitchType.OutputStopLED, true, false)]
        [InlineData(MachineStatus.Printing, MachineStatus.Focus, SwitchType.OutputQuasiStopLED, true, false)]
        [InlineData(MachineStatus.Completion, MachineStatus.Completion, SwitchType.OutputResetLED, true, true)]
        public void TheTowerLightShowsEachTablesState(MachineStatus table1, MachineStatus table2, SwitchType tower, bool work1, bool work2)
        {
            try
            {
                SetStatus(table1, table2);
                // The check is called directly instead of waiting for the status timer's next
                // pass.
                TowerLightService.Instance.CheckMachineStatus(this, EventArgs.Empty);
                var towers = new[] { SwitchType.OutputResetLED, SwitchType.OutputQuasiStopLED, SwitchType.OutputStopLED };
                // The tower flags come in the order Reset, QuasiStop, Stop, followed by work1,
                // !work1, work2, !work2. For Printing and Focus with QuasiStop this gives [F, T,
                // F, T, F, F, T].
                var expected = towers.Select(t => t == tower).Concat(new[] { work1, !work1, work2, !work2 }).ToList();
                Func<List<bool>> lamps = () => towers.Select(t => Lamp(t)).Concat(new[]
                {
                    Lamp(SwitchType.OutputWorkLED, "Table1"), Lamp(SwitchType.OutputAlarmLED, "Table1"),
                    Lamp(SwitchType.OutputWorkLED, "Table2"), Lamp(SwitchType.OutputAlarmLED, "Table2")
                }).ToList();
                // The status timer runs the same check; a pass it began before the statuses were
                // set may write its lamps after this one, until its next pass.
                Poll.Eventually(() => lamps().SequenceEqual(expected), 2000);
                // The poll's result is ignored; this assertion compares the lists and prints both
                // when they differ.
                Assert.Equal(expected, lamps());
                if (tower == SwitchType.OutputStopLED)
                {
                    // An alarm sounds the buzzer too.
                    Assert.True(Poll.Eventually(() => Lamp(SwitchType.OutputBeep), 3000));
                }
            }
            finally
            {
                // BackToNormal also waits for the buzzer that the Stop rows set going.
                BackToNormal();
            }
        }
    }
}
