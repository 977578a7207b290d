using System;
using System.Threading;
using Zennenex.Kernal.Thread;

namespace Zennenex.Entities
{
    /// <summary>
    /// A handle that can be cancelled: Token is handed to the work, Cancel signals it, runs the
    /// optional cancel action and fails the handle with OperationCanceledException so waiters
    /// return at once.
    /// </summary>
    public class CancelableHandle : ZennenexHandle
    {
        private readonly CancellationTokenSource _source = new CancellationTokenSource();
        private readonly Action _onCancel;

        public CancelableHandle(string name, Action onCancel = null) : base(name)
        {
            _onCancel = onCancel;
        }

        public CancellationToken Token => _source.Token;

        public void Cancel()
        {
            if (_source.IsCancellationRequested) return;
            _source.Cancel();
            _onCancel?.Invoke();
            Set(new OperationCanceledException(Name + " cancelled", Token));
        }
    }
}
