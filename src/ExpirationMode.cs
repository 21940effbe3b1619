namespace CacheManager.Core
{
    /// <summary>
    /// How a cache item expires.
    /// </summary>
    public enum ExpirationMode
    {
        /// <summary>
        /// The expiration of the cache handle's configuration applies.
        /// </summary>
        Default,

        /// <summary>
        /// The item does not expire.
        /// </summary>
        None,

        /// <summary>
        /// The item expires when it has not been accessed for the timeout.
        /// </summary>
        Sliding,

        /// <summary>
        /// The item expires when the timeout has passed since its expiration was set.
        /// </summary>
        Absolute
    }
}
