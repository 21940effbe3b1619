using System;
using System.Threading;
using System.Threading.Tasks;

namespace CacheManager.Core.AsyncLock
{
    /// <summary>
    /// An async lock that the async flow holding it can take again without waiting; every other
    /// flow waits until it is released.
    /// </summary>
    internal sealed class ReentrantAsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private readonly object _sync = new object();

        /// <summary>
        /// The token of the acquisition the current async flow takes part in, if any.
        /// </summary>
        private readonly AsyncLocal<object> _flowToken = new AsyncLocal<object>();

        private object _ownerToken;
        private int _depth;

        /// <summary>
        /// Takes the lock.
        /// </summary>
        /// <returns>A disposable that releases the lock.</returns>
        public Task<IAsyncDisposable> LockAsync()
        {
            var token = _flowToken.Value;
            lock (_sync)
            {
                if (token != null && token == _ownerToken)
                {
                    _depth++;
                    return Task.FromResult<IAsyncDisposable>(AsyncDisposable.Create(ReleaseAsync));
                }
            }

            // This method is not async, so the token is set in the caller's flow: the caller and
            // what it calls while holding the lock re-enter with it.
            token = new object();
            _flowToken.Value = token;
            return AcquireAsync(token);
        }

        private async Task<IAsyncDisposable> AcquireAsync(object token)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            lock (_sync)
            {
                _ownerToken = token;
                _depth = 1;
            }

            return AsyncDisposable.Create(ReleaseAsync);
        }

        private ValueTask ReleaseAsync()
        {
            lock (_sync)
            {
                if (--_depth > 0)
                {
                    return new ValueTask();
                }

                _ownerToken = null;
            }

            _semaphore.Release();
            return new ValueTask();
        }
    }
}
