using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Zennenex.Kernal.Logs;

namespace Zennenex.Kernal.Thread
{
    /// <summary>
    /// The handle of an operation that runs or completes elsewhere (a move, a snap, a strip cut).
    /// It is done once Set is called; an exception passed to Set, or thrown by the action of
    /// StartNew, marks it failed. Waiting never throws unless asked to.
    /// </summary>
    public class ZennenexHandle
    {
        private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ZennenexHandle(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The failure of the operation, or null while running or after success.</summary>
        public Exception Error => _completion.Task.Exception?.InnerException;

        internal Task Completion => _completion.Task;

        #region start
        /// <summary>Runs the action on its own thread; a thrown exception is logged and fails the handle.</summary>
        public static ZennenexHandle StartNew(Action action, string name = null)
        {
            var handle = new ZennenexHandle(name ?? action.Method.Name);
            handle.Run(() => action());
            return handle;
        }

        public static ZennenexHandle<T> StartNew<T>(Func<T> func, string name = null)
        {
            var handle = new ZennenexHandle<T>(name ?? func.Method.Name);
            handle.Run(() => handle.Result = func());
            return handle;
        }

        internal void Run(Action body)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    body();
                    Set();
                }
                catch (Exception ex)
                {
                    Log.Error(Name, "operation failed", ex);
                    Set(ex);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        #endregion

        #region complete and wait
        /// <summary>Marks the operation done, or failed when an exception is given. Later calls are ignored.</summary>
        public void Set(Exception exception = null)
        {
            if (exception == null)
                _completion.TrySetResult(true);
            else
                _completion.TrySetException(exception);
        }

        /// <summary>
        /// Waits up to millisecondsTimeout (-1: no limit). True when the operation finished without
        /// error. On timeout or failure it returns false, or with throwException throws a
        /// TimeoutException or the operation's own exception.
        /// </summary>
        public bool WaitDone(int millisecondsTimeout = -1, bool throwException = false)
        {
            if (!((IAsyncResult)_completion.Task).AsyncWaitHandle.WaitOne(millisecondsTimeout))
            {
                if (throwException)
                    throw new TimeoutException(string.Format("{0} not done within {1} ms", Name, millisecondsTimeout));
                return false;
            }
            var error = Error;
            if (error == null) return true;
            if (throwException) ExceptionDispatchInfo.Capture(error).Throw();
            return false;
        }

        /// <summary>Waits for every handle within one overall timeout; see WaitDone.</summary>
        public static bool WaitAll(IEnumerable<ZennenexHandle> handles, int millisecondsTimeout = -1, bool throwException = false)
        {
            var list = handles.Where(h => h != null).ToList();
            var start = Environment.TickCount;
            var ok = true;
            foreach (var h in list)
            {
                var left = millisecondsTimeout < 0 ? -1 : Math.Max(0, millisecondsTimeout - (Environment.TickCount - start));
                ok &= h.WaitDone(left, throwException);
            }
            return ok;
        }
        #endregion

        public override string ToString() => Name;
    }

    /// <summary>A handle whose operation yields a value. Reading Result waits for it and throws the failure.</summary>
    public class ZennenexHandle<T> : ZennenexHandle
    {
        private T _result;

        public ZennenexHandle(string name) : base(name)
        {
        }

        /// <summary>Setting the result completes the handle.</summary>
        public T Result
        {
            get
            {
                WaitDone(-1, true);
                return _result;
            }
            set
            {
                _result = value;
                Set();
            }
        }

        public static ZennenexHandle<T> StartNew(Func<T> func, string name = null) => StartNew<T>(func, name);
    }
}
