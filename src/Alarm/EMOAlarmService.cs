/*
 * Drives an emergency-stop reset button through a fixed sequence once any table reports an
 * emergency-stop status or a later status. CheckMachineStatus starts ButtonStatusFlash, which runs
 * three loops on one task. First it flashes a reset prompt until the emergency button switch reads
 * open. Next it waits while a one-second timer counts down through OnTimerTick, then flashes a
 * homing prompt until the homing flag is set. Last it waits until that flag clears again. Each
 * step reaches the UI only through ButtonEMOStatus events, and isEMOAlarming keeps a second
 * sequence from starting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Timers;
using Zennenex.Entities.Enums;
using Zennenex.Kernal;
using Zennenex.Kernal.Thread;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Product.Plugin;
using Timer = System.Timers.Timer;                                 //系统定时器
using Zennenex.Plugin.Common.Plugins;
using Zennenex.Product.Exposure;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Entities.ZennenexExposure;

namespace Zennenex.Services.Alarm
{
    public class EMOAlarmService : AlarmRaisedBase
    {
        #region 常量、委托与事件

        public event EventHandler<ButtonEMOStatusEventArgs> ButtonEMOStatus;
        public Action<bool> AcsEmgStatusChanged;
        #endregion

        #region 单态实例

        public static EMOAlarmService Instance => _instance;
        private static readonly EMOAlarmService _instance = new EMOAlarmService();

        #endregion

        #region  字段
        /// <summary>
        /// Ticks once a second. Elapsed fires on a thread-pool thread, so OnTimerTick runs beside
        /// the polling loop that waits for Enabled to turn false.
        /// </summary>
        private readonly Timer timer = new Timer() { Interval = 1000 };
        /// <summary>
        /// Countdown shown on the button. Starting from 20 gives 21 ticks, showing 20 down to 0,
        /// before the timer stops.
        /// </summary>
        private int timerCount = 20;
        private bool isEMOAlarming = false;
        /// <summary>
        /// Set through AxisStatus. The flash task clears it at its start, waits for it to become
        /// true, and afterwards waits for it to become false again.
        /// </summary>
        private bool isAxisHoming = false;

        #endregion
        public EMOAlarmService()
        {
            timer.Elapsed += OnTimerTick;
        }
        public void CheckMachineStatus(object sender, EventArgs e)
        {
            // Keyed by table name, so two tables with the same name make ToDictionary throw.
            Dictionary<string, MachineStatus> machineStatusDic = TableManager.Instance.Tables.ToDictionary(c => c.Name, c => c.MachineStatus);

            // Relies on the enum order: EMO and every value declared after it start the flashing
            // sequence. An empty table list starts nothing.
            if (machineStatusDic.Any(c => c.Value >= MachineStatus.EMO))
            {
                ButtonStatusFlash();
            }
        }

        private void AxisStatus(bool homing)
        {
            isAxisHoming = homing;
        }

        private void ButtonStatusFlash()
        {
            // Guards against starting a second flashing loop while one is running. The flag is
            // set before the task starts, so a call that follows finds it set.
            if (isEMOAlarming) return;
            isEMOAlarming = true;

            ISwitchController switchController =
           PluginHelper.QueryPlugin<ISwitchController>();
            ZennenexHandle.StartNew(() =>
            {
                // Cleared so a homing flag left from an earlier run cannot end the second loop at
                // once.
                isAxisHoming = false;

                while (true)
                {
                    // With no subscribers the first loop ends early, and the sequence moves
                    // straight on to the countdown.
                    if (ButtonEMOStatus == null)
                    {
                        break;
                    }

                    // One flash cycle is red then light gray, 500 ms each, so the emergency switch
                    // is checked once a second.
                    ButtonEMOStatus(this, new ButtonEMOStatusEventArgs(true, "急停复位", Color.Red));
                    Thread.Sleep(500);
                    ButtonEMOStatus(this, new ButtonEMOStatusEventArgs(true, "急停复位", Color.FromArgb(231, 231, 231)));
                    Thread.Sleep(500);

                    if (switchController.IsOpen(SwitchType.EmergencyButton))
                    {
                        break;
                    }
                }

                // Starting the timer hands the countdown to OnTimerTick. This loop only polls
                // every 10 ms until the countdown stops the timer.
                timer.Start();
                while (true)
                {
                    if (timer.Enabled)
                    {
                        Thread.Sleep(10);
                    }
                    else
                    {
                        ButtonEMOStatus(this, new ButtonEMOStatusEventArgs(true, $"回零复位", Color.Red));
                        Thread.Sleep(500);
                        ButtonEMOStatus(this, new ButtonEMOStatusEventArgs(true, $"回零复位", Color.FromArgb(231, 231, 231)));
                        Thread.Sleep(500);

                        // The homing prompt keeps flashing until homing is reported, and then the
                        // button is shown disabled.
                        if (isAxisHoming)
                        {
                            ButtonEMOStatus(this, new ButtonEMOStatusEventArgs(false, $"回零复位", Color.FromArgb(231, 231, 231)));
                            break;
                        }
                    }
                }

                // Waits for homing to finish (the flag cleared) before reporting the emergency
                // state as released and enabling the button with the stop text.
                while (true)
                {
                    Thread.Sleep(10);
                    if (!isAxisHoming)
                    {
                        AcsEmgStatusChanged?.Invoke(false);
                        ButtonEMOStatus(this, new ButtonEMOStatusEventArgs(true, $"停止", Color.FromArgb(231, 231, 231)));
                        break;
                    }
                }

                // Cleared last, so a new emergency status is ignored until the whole sequence,
                // including homing, has ended.
                isEMOAlarming = false;
            });
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            try
            {
                // Post-decrement shows the value before it drops. The first tick shows 20, and the
                // twenty-first shows 0 and leaves -1, which resets the count to 20 and stops the
                // timer.
                ButtonEMOStatus(this, new ButtonEMOStatusEventArgs(false, $"回零等待({timerCount--})", Color.FromArgb(231, 231, 231)));
                if (timerCount < 0)
                {
                    timerCount = 20;
                    timer.Stop();
                }
            }
            catch (Exception ex)
            {
                Log.Error(typeof(EMOAlarmService), ex);
            }
        }
    }

    /// <summary>
    /// Carries one button update: whether the button is enabled, its caption and its colour.
    /// </summary>
    public class ButtonEMOStatusEventArgs : EventArgs
    {
        public ButtonEMOStatusEventArgs(bool btnEnable, string btnText, Color btnColor)
        {
            Enable = btnEnable;
            Text = btnText;
            Color = btnColor;
        }

        /// <summary>
        /// 开启或者关闭button
        /// </summary>
        public bool Enable { get; set; }

        /// <summary>
        /// button字体名称
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// button颜色
        /// </summary>
        public Color Color { get; set; }
    }
}
