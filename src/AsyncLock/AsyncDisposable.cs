/*
 * Wraps an async cleanup delegate as an IAsyncDisposable whose DisposeAsync runs it at most once,
 * even under repeated or concurrent calls; every later call gets an already completed ValueTask.
 */
using System;
using System.Threading.Tasks;

namespace CacheManager.Core.AsyncLock
{
    internal sealed class AsyncDisposable : IAsyncDisposable
    {
        private Func<ValueTask> _disposeAsync;

        private AsyncDisposable(Func<ValueTask> disposeAsync)
        {
            _disposeAsync = disposeAsync;
        }

        public static AsyncDisposable Create(Func<ValueTask> disposeAsync)
        {
            return new AsyncDisposable(disposeAsync);
        }

        public ValueTask DisposeAsync()
        {
            // The atomic swap to null hands the delegate to exactly one caller, so racing callers
            // see null and do nothing.
            var disposeAsync = System.Threading.Interlocked.Exchange(ref _disposeAsync, null);

            return (disposeAsync != null)
                ? disposeAsync()
                : new ValueTask();
        }
    }
}
