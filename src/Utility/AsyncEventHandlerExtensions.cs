using System.Threading.Tasks;

namespace CacheManager.Core.Utility
{
    /// <summary>
    /// Extensions to raise an <see cref="AsyncEventHandler{TEventArgs}"/> event.
    /// </summary>
    internal static class AsyncEventHandlerExtensions
    {
        /// <summary>
        /// Invokes each handler of the event in turn and awaits its task.
        /// </summary>
        /// <typeparam name="TEventArgs">The type of the event data.</typeparam>
        /// <param name="handler">The event's handlers.</param>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        /// <returns>The task that completes when every handler has completed.</returns>
        internal static async Task InvokeAllAsync<TEventArgs>(this AsyncEventHandler<TEventArgs> handler, object sender, TEventArgs e)
        {
            // Invoking the multicast delegate itself returns only the last handler's task.
            foreach (AsyncEventHandler<TEventArgs> each in handler.GetInvocationList())
            {
                await each(sender, e).ConfigureAwait(false);
            }
        }
    }
}
