using System.Diagnostics;
using System.Globalization;

namespace CacheManager.Core.Logging
{
    /// <summary>
    /// The plain <see cref="ILogger"/> that writes to <see cref="Trace"/>.
    /// </summary>
    public sealed class TraceLogger : ILogger
    {
        /// <summary>
        /// Gets the shared instance.
        /// </summary>
        public static TraceLogger Instance { get; } = new TraceLogger();

        /// <inheritdoc />
        public bool IsEnabled(LogLevel logLevel) => Trace.Listeners.Count > 0;

        /// <inheritdoc />
        public void LogDebug(string format, params object[] args)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args), nameof(LogLevel.Debug));
        }
    }
}
