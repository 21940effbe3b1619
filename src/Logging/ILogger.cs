namespace CacheManager.Core.Logging
{
    /// <summary>
    /// The logger the caches and cache handles write to.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Checks whether messages of the given level are written.
        /// </summary>
        /// <param name="logLevel">The level.</param>
        /// <returns><c>true</c> if messages of that level are written.</returns>
        bool IsEnabled(LogLevel logLevel);

        /// <summary>
        /// Writes a debug message.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">The arguments of the format string.</param>
        void LogDebug(string format, params object[] args);
    }
}
