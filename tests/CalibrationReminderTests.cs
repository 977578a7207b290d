using System;
using System.Threading;
using Xunit;
using Zennenex.Kernal.Utity;
using Zennenex.Product.Configuration;
using Zennenex.Services.Calibrate;

namespace Zennenex.Tests
{
    /// <summary>
    /// The calibration reminder's timer (10 s, fixed in the service). Its own collection, so that
    /// its waits run beside the other tests.
    /// </summary>
    [Collection("calibration reminder")]
    public class CalibrationReminderTests
    {
        private const int Period = 10000;

        /// <summary>
        /// Restarts the timer with the reminder due or not and the interval given, and returns
        /// whether a reminder came within one timer period (plus a margin); then keeps these
        /// settings for the time given.
        /// </summary>
        private static bool ReminderWithinOnePeriod(bool due, double intervalHours, int thenWait = 0)
        {
            var service = AutoCalibrateService.Instance;
            var interval = SystemConfiguration.Instance.AutoCalibrationInterval;
            var next = RegistryHelper.GetValue("NextCalibrationTick", null);
            var fired = new ManualResetEventSlim();
            EventHandler handler = (s, e) => fired.Set();
            try
            {
                RegistryHelper.SetValue("NextCalibrationTick", DateTime.Now.AddHours(due ? -1 : 1).Ticks);
                SystemConfiguration.Instance.AutoCalibrationInterval = intervalHours;
                service.ShowFormCalibrationEventHandler += handler;
                service.Stop();
                service.Start();
                var result = fired.Wait(Period + 1500);
                Thread.Sleep(thenWait);
                return result;
            }
            finally
            {
                service.ShowFormCalibrationEventHandler -= handler;
                SystemConfiguration.Instance.AutoCalibrationInterval = interval;
                if (next != null)
                {
                    RegistryHelper.SetValue("NextCalibrationTick", next);
                }
            }
        }

        [Fact]
        public void ADueReminderComesWithinOneTimerPeriod()
        {
            Assert.True(ReminderWithinOnePeriod(true, 24));
        }

        [Fact]
        public void AHandlerThatStopsTheServiceGetsNoFurtherReminder()
        {
            var service = AutoCalibrateService.Instance;
            var reminders = 0;
            EventHandler stop = (s, e) =>
            {
                Interlocked.Increment(ref reminders);
                service.Stop();
            };
            service.ShowFormCalibrationEventHandler += stop;
            try
            {
                Assert.True(ReminderWithinOnePeriod(true, 24, Period + 1500));
                Assert.Equal(1, reminders);
            }
            finally
            {
                service.ShowFormCalibrationEventHandler -= stop;
                service.Start();
            }
        }

        [Theory]
        [InlineData(false, 24)]
        [InlineData(true, 0)]
        public void NoReminderComesWhenNotDueOrWithTheIntervalDisabled(bool due, double intervalHours)
        {
            Assert.False(ReminderWithinOnePeriod(due, intervalHours));
        }
    }
}
