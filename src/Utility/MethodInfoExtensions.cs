using System.Reflection;
using System.Threading.Tasks;

namespace CacheManager.Core.Utility
{
    /// <summary>
    /// Extensions to call task-returning methods found by reflection.
    /// </summary>
    public static class MethodInfoExtensions
    {
        /// <summary>
        /// Invokes a method that returns a <see cref="Task{TResult}"/> and awaits it.
        /// </summary>
        /// <param name="method">The method to invoke.</param>
        /// <param name="target">The instance to invoke it on, or null for a static method.</param>
        /// <param name="args">The arguments of the method.</param>
        /// <returns>The awaited result of the method as object.</returns>
        public static async Task<object> InvokeAsync(this MethodInfo method, object target, object[] args)
        {
            Guard.NotNull(method, nameof(method));

            var task = (Task)method.Invoke(target, args);
            await task.ConfigureAwait(false);

            // The closed Task<TResult> type is only known at run time, so its Result is read by
            // reflection.
            return task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task);
        }
    }
}
