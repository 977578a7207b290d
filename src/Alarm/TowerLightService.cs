/*
 * Maps the combined table statuses onto the tower lamps and runs the buzzer. CheckMachineStatus
 * picks one of three cases. If all tables are normal or all are complete, it lights the reset and
 * work lamps. If any table is alarming or in emergency stop, it lights the stop lamp, starts the
 * buzzer and sets each table's work and alarm lamps. Anything else lights the quasi-stop lamp.
 * TowerBuzzerRun beeps in a background loop while the stop lamp output reads on, and BuzzerStop
 * mutes the beeps without ending that loop.
 */
using System;
using System.Linq;
using Zennenex.Kernal.Thread;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Product.Exposure;
using Zennenex.Product.Plugin;
using Zennenex.Entities.Enums;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product.Motion;
using Zennenex.Plugin.Common.Plugins;
using Zennenex.Entities;

namespace Zennenex.Services.Alarm
{
    public class TowerLightService
    {
        #region 单态实例

        public static TowerLightService Instance => _instance;
        private static readonly TowerLightService _instance = new TowerLightService();

        #endregion

        #region  字段
        private bool isBuzzerSounding = false;
        /// <summary>
        /// Set by callers to mute the buzzer. The loop keeps polling the stop lamp, and each
        /// TowerBuzzerRun that starts a new loop sets this back to false.
        /// </summary>
        public bool BuzzerStop = false;
        #endregion
        public TowerLightService()
        {
            // Started at construction, so a stop lamp already lit when the singleton is first used
            // sounds the buzzer. Without a switch controller it does nothing.
            TowerBuzzerRun();
        }

        public void CheckMachineStatus(object sender, EventArgs e)
        {
            // With no tables, All is true, so the first branch runs and the lamps show the normal
            // state.
            var machineStatus = TableManager.Instance.Tables.ToDictionary(c => c.Name, c => c.MachineStatus);
            var switchController = PluginHelper.QueryPlugin<ISwitchController>();
            if (switchController == null) return;

            if (machineStatus.All(c => c.Value == MachineStatus.Normal) || machineStatus.All(c => c.Value == MachineStatus.Completion))
            {
                // Here the lamps are set without a table name, whereas the alarm branch below sets
                // the work and alarm lamps per table.
                switchController.OpenSwitch(SwitchType.OutputResetLED, true);
                switchController.OpenSwitch(SwitchType.OutputStopLED | SwitchType.OutputQuasiStopLED, false);
                switchController.OpenSwitch(SwitchType.OutputWorkLED, true);
                switchController.OpenSwitch(SwitchType.OutputAlarmLED, false);
            }
            else if (machineStatus.Any(c => c.Value == MachineStatus.Alarming) || machineStatus.Any(c => c.Value == MachineStatus.EMO))
            {
                // The stop lamp is switched on before the buzzer starts, since the buzzer loop
                // runs only while this output reads on. While a loop is already running, the
                // buzzer call returns at once.
                switchController.OpenSwitch(SwitchType.OutputStopLED, true);

                //蜂鸣器响
                TowerBuzzerRun();

                switchController.OpenSwitch(SwitchType.OutputResetLED | SwitchType.OutputQuasiStopLED, false);
                // The first alarming table is handled here; the loop below sets every other table.
                var tableName = machineStatus.FirstOrDefault(c => c.Value == MachineStatus.EMO || c.Value == MachineStatus.Alarming).Key;  //找到报警的table
                // FirstOrDefault picks the first alarming or emergency table in the dictionary's
                // enumeration order.
                switchController.OpenSwitch(SwitchType.OutputWorkLED, tableName, false);
                switchController.OpenSwitch(SwitchType.OutputAlarmLED, tableName, true);
                // Count is above zero here, since Any matched an entry. With one table, the loop
                // below has nothing to set.
                if (machineStatus.Count > 0)
                {
                    foreach (var otherTable in machineStatus.Where(c => c.Key != tableName)) //其余的table
                    {
                        // Configure, Focus and Checking light the alarm LED, the same as an alarm, in
                        // both branches; a table that alarms too lights it as well.
                        if (otherTable.Value == MachineStatus.Configure ||
                            otherTable.Value == MachineStatus.Focus ||
                            otherTable.Value == MachineStatus.Checking ||
                            otherTable.Value == MachineStatus.Alarming ||
                            otherTable.Value == MachineStatus.EMO)
                        {
                            switchController.OpenSwitch(SwitchType.OutputWorkLED, otherTable.Key, false);
                            switchController.OpenSwitch(SwitchType.OutputAlarmLED, otherTable.Key, true);
                        }
                        else
                        {
                            switchController.OpenSwitch(SwitchType.OutputWorkLED, otherTable.Key, true);           //工作中的灯亮
                            switchController.OpenSwitch(SwitchType.OutputAlarmLED, otherTable.Key, false);        //机器报警灯灭
                        }
                    }
                }
            }
            else
            {
                switchController.OpenSwitch(SwitchType.OutputQuasiStopLED, true);
                switchController.OpenSwitch(SwitchType.OutputResetLED | SwitchType.OutputStopLED, false);

                // Configure, Focus and Checking light the alarm lamp here too, and the work lamp
                // is on for every other status.
                machineStatus.ForAll(c =>
                {
                    if (c.Value == MachineStatus.Configure ||
                        c.Value == MachineStatus.Focus ||
                        c.Value == MachineStatus.Checking)
                    {
                        switchController.OpenSwitch(SwitchType.OutputWorkLED, c.Key, false);
                        switchController.OpenSwitch(SwitchType.OutputAlarmLED, c.Key, true);
                    }
                    else
                    {
                        switchController.OpenSwitch(SwitchType.OutputWorkLED, c.Key, true);
                        switchController.OpenSwitch(SwitchType.OutputAlarmLED, c.Key, false);
                    }
                });
            }
        }

        public void TowerBuzzerRun()
        {
            ISwitchController switchController =
           PluginHelper.QueryPlugin<ISwitchController>();
            // Only one buzzer loop runs at a time. The sounding flag is set before the task
            // starts, so a call that follows finds it set.
            if (isBuzzerSounding || switchController == null) return;
            isBuzzerSounding = true;

            BuzzerStop = false;  //关掉了蜂鸣器后重置开机状态

            ZennenexHandle.StartNew(() =>
            {
                try
                {
                    // Checked once per cycle. Each cycle is a 1 s beep plus a 1 s pause, or just
                    // the 1 s pause when BuzzerStop is set. The loop therefore ends within about
                    // two seconds after the stop lamp goes off.
                    while (switchController.IsOpen(SwitchType.OutputStopLED))
                    {
                        isBuzzerSounding = true;
                        if (!BuzzerStop)
                        {
                            switchController.OpenSwitch(SwitchType.OutputBeep, true);
                            System.Threading.Thread.Sleep(1000);
                            switchController.OpenSwitch(SwitchType.OutputBeep, false);
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                finally
                {
                    // The beep output is switched off and the flag cleared even if a switch call
                    // throws, so a later call can start a new loop.
                    switchController.OpenSwitch(SwitchType.OutputBeep, false);
                    isBuzzerSounding = false;
                }
            });
        }
    }
}
