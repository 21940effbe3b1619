namespace CacheManager.Core.Internal
{
    /// <summary>
    /// The outcome of an update.
    /// </summary>
    public enum UpdateItemResultState
    {
        /// <summary>
        /// The item has been updated.
        /// </summary>
        Success,

        /// <summary>
        /// The key was not found.
        /// </summary>
        ItemDidNotExist,

        /// <summary>
        /// The update function returned null, so nothing was stored.
        /// </summary>
        FactoryReturnedNull
    }

    /// <summary>
    /// Creates <see cref="UpdateItemResult{TCacheValue}"/> instances.
    /// </summary>
    public static class UpdateItemResult
    {
        /// <summary>
        /// The result of a successful update.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="value">The updated item.</param>
        /// <returns>The result.</returns>
        public static UpdateItemResult<TCacheValue> ForSuccess<TCacheValue>(CacheItem<TCacheValue> value) =>
            new UpdateItemResult<TCacheValue>(value, UpdateItemResultState.Success);

        /// <summary>
        /// The result of an update of a missing key.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <returns>The result.</returns>
        public static UpdateItemResult<TCacheValue> ForItemDidNotExist<TCacheValue>() =>
            new UpdateItemResult<TCacheValue>(null, UpdateItemResultState.ItemDidNotExist);

        /// <summary>
        /// The result of an update whose function returned null.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <returns>The result.</returns>
        public static UpdateItemResult<TCacheValue> ForFactoryReturnedNull<TCacheValue>() =>
            new UpdateItemResult<TCacheValue>(null, UpdateItemResultState.FactoryReturnedNull);
    }

    /// <summary>
    /// The outcome of an update and the updated item.
    /// </summary>
    /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
    public class UpdateItemResult<TCacheValue>
    {
        internal UpdateItemResult(CacheItem<TCacheValue> value, UpdateItemResultState state)
        {
            Value = value;
            UpdateState = state;
        }

        /// <summary>
        /// Gets the updated item, or null if the update did not succeed.
        /// </summary>
        public CacheItem<TCacheValue> Value { get; }

        /// <summary>
        /// Gets the outcome.
        /// </summary>
        public UpdateItemResultState UpdateState { get; }
    }
}
