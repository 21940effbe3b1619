namespace CacheManager.Core.Logging
{
    /// <summary>
    /// The level of a log message.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Messages that help while debugging.
        /// </summary>
        Debug
    }
}
