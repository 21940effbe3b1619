using System;

namespace CacheManager.Core.Utility
{
    /// <summary>
    /// Argument checks shared by every part of the library.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Throws an <see cref="ArgumentNullException"/> if <paramref name="value"/> is null.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="value">The value to check.</param>
        /// <param name="name">The name of the argument.</param>
        public static void NotNull<T>(T value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Throws an <see cref="ArgumentException"/> if <paramref name="value"/> is null, empty or
        /// consists of white space only.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <param name="name">The name of the argument.</param>
        public static void NotNullOrWhiteSpace(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Parameter cannot be null, empty or white space.", name);
            }
        }
    }
}
