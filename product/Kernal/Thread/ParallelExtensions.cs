using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zennenex.Kernal.Thread
{
    /// <summary>Loops over sequences, in order or with one long-running task per item.</summary>
    public static class ParallelExtensions
    {
        /// <summary>Runs the action on each item in order (dictionaries give their key/value pairs).</summary>
        public static void ForAll<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source.ToList())
            {
                action(item);
            }
        }

        /// <summary>
        /// Runs the action for every item at once, each on its own long-running task, and returns
        /// when all have ended. Items not started before the token is cancelled are skipped.
        /// One failure is rethrown as it is; several come as an AggregateException.
        /// </summary>
        public static void LongRuningParallelForEach<T>(this IEnumerable<T> source, Action<T> action, CancellationToken token = default(CancellationToken))
        {
            var tasks = source.ToList()
                .Select(item => Task.Factory.StartNew(() => action(item), token, TaskCreationOptions.LongRunning, TaskScheduler.Default))
                .ToArray();
            try
            {
                Task.WaitAll(tasks);
            }
            catch (AggregateException ex)
            {
                var inner = ex.Flatten().InnerExceptions;
                if (inner.Count == 1) ExceptionDispatchInfo.Capture(inner[0]).Throw();
                throw;
            }
        }

        /// <summary>LongRuningParallelForEach without a cancellation token.</summary>
        public static void LongParallelForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            source.LongRuningParallelForEach(action);
        }
    }
}
