/*
 * Base for services that report each event on up to three channels: Log, MessageManager, and the
 * platform's trace file kept in ZennenexContext.ExposureTrace. Each logging helper looks the
 * platform up by name. When the entry exists but holds null, as after ZennenexContext.Clear, the
 * trace call is wrapped in a closure and queued in _waitingActions. The next helper call that
 * finds a live trace replays the whole queue before writing its own entry. The class also raises
 * events for progress, exceptions, messages and prompts, and the prompt methods return whatever
 * Cancel value the handlers leave on the event args.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Text;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Messages;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Services.Resources;
using Zennenex.Services.Workflow;

namespace Zennenex.Services
{
    public class ServiceBase : AlarmRaisedBase
    {
        /// <summary>
        /// Sender name passed to every trace-file call and used as the Log source in
        /// OnExposureException; the other helpers log with this instance as source.
        /// </summary>
        private readonly string _senderName;

        /// <summary>
        /// 在平台的跟踪日志没有创建之前，信息不能写到文件中。
        /// 缓存起来等待跟踪日志创建后，取出写入到文件中
        /// </summary>
        private ConcurrentBag<Action> _waitingActions = new ConcurrentBag<Action>();

        /// <summary>
        /// Protected, so only derived services are created; name identifies them in the trace and
        /// in the localized exception text.
        /// </summary>
        protected ServiceBase(string name)
        {
            _senderName = name;
        }

        /// <summary>
        /// Drains the bag shared by all platforms of this instance. ConcurrentBag gives no
        /// ordering, so replayed entries may not come out in the order they were queued. Each
        /// closure reads ExposureTrace again when run, and one whose platform is still null does
        /// nothing and is not queued again.
        /// </summary>
        private void ReplayWaitingActions()
        {
            while (true)
            {
                Action action;
                if (!(this._waitingActions.TryTake(out action))) { break; }
                action(); //因为已经有机制保证缓存队列操作的原子性，这里不用再lock一次。
            }
        }

        /// <summary>
        /// Shows the message at Trace level and opens a timed trace entry named by timer; it writes
        /// nothing to Log. string.Format runs first, so a format that does not match args throws
        /// before any trace is written.
        /// </summary>
        protected void TraceBegin(string platformname, string timer, string format, params  object[] args)
        {
            MessageManager.ShowMessage(string.Format(format, args), MessageLevel.Trace);
            if (ZennenexContext.ExposureTrace != null && ZennenexContext.ExposureTrace.Keys.Contains(platformname))
            {
                if (ZennenexContext.ExposureTrace[platformname] == null)
                {
                    _waitingActions.Add(() => { ZennenexContext.ExposureTrace[platformname]?.TraceBegin(timer, this._senderName, format, args); });
                }
                else
                {
                    this.ReplayWaitingActions();
                    ZennenexContext.ExposureTrace[platformname]?.TraceBegin(timer, this._senderName, format, args);
                }
            }
        }

        /// <summary>
        /// Chosen over the params overload whenever the third argument is an Exception. A null ex
        /// shows an empty REASON and passes null on to the trace.
        /// </summary>
        protected void Error(string platformname, string msg, Exception ex)
        {
            Log.Error(this, msg, ex);
            MessageManager.ShowMessage(string.Format("MSG:{0},REASON:{1}", msg, ex?.Message), MessageLevel.Exception);
            // Only platforms registered by ZennenexContext.Initialize get a trace entry; unknown
            // platforms are logged and shown but not traced.
            if (ZennenexContext.ExposureTrace != null && ZennenexContext.ExposureTrace.Keys.Contains(platformname))
            {
                if (ZennenexContext.ExposureTrace[platformname] == null)
                {
                    _waitingActions.Add(() => { ZennenexContext.ExposureTrace[platformname]?.Error(this._senderName, msg, ex); });
                }
                else
                {
                    this.ReplayWaitingActions();
                    ZennenexContext.ExposureTrace[platformname]?.Error(this._senderName, msg, ex);
                }
            }
        }

        /// <summary>
        /// The formatted text is logged and shown, while the trace receives format and args
        /// unformatted.
        /// </summary>
        protected void Error(string platformname, string format, params object[] args)
        {
            Log.Error(this, string.Format(format, args));
            MessageManager.ShowMessage(string.Format(format, args), MessageLevel.Exception);

            if (ZennenexContext.ExposureTrace != null && ZennenexContext.ExposureTrace.Keys.Contains(platformname))
            {
                if (ZennenexContext.ExposureTrace[platformname] == null)
                {
                    _waitingActions.Add(() => { ZennenexContext.ExposureTrace[platformname]?.Error(this._senderName, format, args); });
                }
                else
                {

                    this.ReplayWaitingActions();
                    ZennenexContext.ExposureTrace[platformname]?.Error(this._senderName, format, args);
                }
            }
        }

        /// <summary>
        /// With Conditional, calls are removed from callers compiled without DEBUG, including
        /// evaluation of their arguments, so nothing reaches Log, the message window or the trace.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Debug(string platformname, string format, params object[] args)
        {
            Log.Info(this, string.Format(format, args));
            MessageManager.ShowMessage(string.Format(format, args), MessageLevel.Trace);
            if (ZennenexContext.ExposureTrace != null && ZennenexContext.ExposureTrace.Keys.Contains(platformname))
            {
                if (ZennenexContext.ExposureTrace[platformname] == null)
                {
                    _waitingActions.Add(() => { ZennenexContext.ExposureTrace[platformname]?.Info(this._senderName, format, args); });
                }
                else
                {
                    this.ReplayWaitingActions();
                    ZennenexContext.ExposureTrace[platformname]?.Info(this._senderName, format, args);
                }

            }
        }

        /// <summary>
        /// Like Info but never calls MessageManager, so the text goes only to Log and the trace
        /// file.
        /// </summary>
        protected void Dump(string platformname, string format, params object[] args)
        {
            Log.Info(this, string.Format(format, args));
            if (ZennenexContext.ExposureTrace != null && ZennenexContext.ExposureTrace.Keys.Contains(platformname))
            {
                if (ZennenexContext.ExposureTrace[platformname] == null)
                {
                    _waitingActions.Add(() => { ZennenexContext.ExposureTrace[platformname]?.Info(this._senderName, format, args); });
                }
                else
                {
                    this.ReplayWaitingActions();
                    ZennenexContext.ExposureTrace[platformname]?.Info(this._senderName, format, args);
                }
            }
        }

        protected void Info(string platformName, string format, params object[] args)
        {
            Log.Info(this, string.Format(format, args));
            MessageManager.ShowMessage(string.Format(format, args), MessageLevel.Trace);
            if (ZennenexContext.ExposureTrace != null && ZennenexContext.ExposureTrace.Keys.Contains(platformName))
            {
                if (ZennenexContext.ExposureTrace[platformName] == null)
                {
                    _waitingActions.Add(() => { ZennenexContext.ExposureTrace[platformName]?.Info(this._senderName, format, args); });
                }
                else
                {
                    this.ReplayWaitingActions();
                    ZennenexContext.ExposureTrace[platformName]?.Info(this._senderName, format, args);
                }
            }
        }

        /// <summary>
        /// Closes the entry TraceBegin opened under the same timer; like TraceBegin it shows the
        /// message but does not write to Log.
        /// </summary>
        protected void TraceEnd(string platformName, string timer, string format, params object[] args)
        {
            MessageManager.ShowMessage(string.Format(format, args), MessageLevel.TraceEnd);
            if (ZennenexContext.ExposureTrace != null && ZennenexContext.ExposureTrace.Keys.Contains(platformName))
            {
                if (ZennenexContext.ExposureTrace[platformName] == null)
                {
                    _waitingActions.Add(() => { ZennenexContext.ExposureTrace[platformName]?.TraceEnd(timer, this._senderName, format, args); });
                }
                else
                {
                    this.ReplayWaitingActions();
                    ZennenexContext.ExposureTrace[platformName]?.TraceEnd(timer, this._senderName, format, args);
                }
            }
        }

        /// <summary>
        /// Writes at warning level to Log, the message window and the trace, with the same
        /// queue-or-write handling for the trace.
        /// </summary>
        protected void Warn(string platformName, string format, params object[] args)
        {
            Log.Warn(this, string.Format(format, args));
            MessageManager.ShowMessage(string.Format(format, args), MessageLevel.Warning);
            if (ZennenexContext.ExposureTrace != null && ZennenexContext.ExposureTrace.Keys.Contains(platformName))
            {
                if (ZennenexContext.ExposureTrace[platformName] == null)
                {
                    _waitingActions.Add(() => { ZennenexContext.ExposureTrace[platformName]?.Warn(this._senderName, format, args); });
                }
                else
                {
                    this.ReplayWaitingActions();
                    ZennenexContext.ExposureTrace[platformName]?.Warn(this._senderName, format, args);
                }
            }
        }

        /// <summary>
        /// Raised by both ProcessStatus overloads with a new ProcessEventArgs each time; handlers
        /// run synchronously on the calling thread.
        /// </summary>
        public event EventHandler<ProcessEventArgs> StatusProcess;

        public event EventHandler<ExceptionEventArgs> ExceptionRaised;

        public event EventHandler<MessageEventArgs> MessageEvent;
        public event EventHandler<MessDialogConfirmEventArgs> MessWaitConfirmEvent;

        public event EventHandler<CancelEventArgs> AutoMeasureScaleBoxEvent;

        /// <summary>
        /// Logs, then raises ExceptionRaised, then shows a localized message whose last argument is
        /// msg with ex?.Message appended; a null ex leaves msg alone.
        /// </summary>
        protected void OnExposureException(string msg, Exception ex)
        {
            Log.Error(_senderName, msg, ex);
            ExceptionRaised?.Invoke(this, new ExceptionEventArgs(msg, ex));
            MessageManager.ShowMessage(RX.GetString("ZENNENEX_SERVICE_BASE_EXCEPTION", _senderName, msg + ex?.Message), MessageLevel.Exception);
        }

        protected void ProcessStatus(int value, ITableConfiguration tableConfiguration, PrintProecess exposureProecess)
        {
            StatusProcess?.Invoke(this, new ProcessEventArgs(value,  tableConfiguration, exposureProecess));
        }

        protected void ProcessStatus(int value, double elapsedSeconds, ITableConfiguration tableConfiguration, PrintProecess exposureProecess)
        {
            StatusProcess?.Invoke(this, new ProcessEventArgs(value, elapsedSeconds, tableConfiguration, exposureProecess));
        }

        /// <summary>
        /// Shows the message before raising MessageEvent, so the message window gets it even when
        /// no handler is attached.
        /// </summary>
        protected void OnMessage(string message, MessageLevel level)
        {
            MessageManager.ShowMessage(message, level);
            if (this.MessageEvent != null)
            {
                this.MessageEvent(this, new MessageEventArgs(message, level));
            }
        }

        /// <summary>
        /// Returns the Cancel value the handlers leave; with none attached it is false, the
        /// CancelEventArgs default. isYesNo and waitTime reach the event args in the reverse order
        /// of this signature.
        /// </summary>
        protected bool MessWaitConfirm(ITableConfiguration table, string title, string content, bool isYesNo = true, int waitTime = 0)
        {
            var e = new MessDialogConfirmEventArgs(table, title, content, waitTime, isYesNo);
            this.MessWaitConfirmEvent?.Invoke(this, e);
            return e.Cancel;
        }

        /// <summary>
        /// Same pattern as MessWaitConfirm with a bare CancelEventArgs: false unless a handler sets
        /// Cancel.
        /// </summary>
        protected bool AutoMeasureScale()
        {
            var e = new CancelEventArgs();
            AutoMeasureScaleBoxEvent?.Invoke(this, e);
            return e.Cancel;
        }
    }
}
