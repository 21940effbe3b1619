using System;
using System.Threading.Tasks;

namespace CacheManager.Core
{
    /// <summary>
    /// An event handler that returns a task the event's raiser awaits.
    /// </summary>
    /// <typeparam name="TEventArgs">The type of the event data.</typeparam>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The event data.</param>
    /// <returns>The task of the handler.</returns>
    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

    /// <summary>
    /// The kind of change a backplane reports.
    /// </summary>
    public enum CacheItemChangedEventAction
    {
        /// <summary>
        /// An item was added.
        /// </summary>
        Add,

        /// <summary>
        /// An item was put.
        /// </summary>
        Put,

        /// <summary>
        /// An item was updated.
        /// </summary>
        Update
    }

    /// <summary>
    /// Why a cache handle removed an item by itself.
    /// </summary>
    public enum CacheItemRemovedReason
    {
        /// <summary>
        /// The item expired.
        /// </summary>
        Expired
    }

    /// <summary>
    /// Event data naming a cache item.
    /// </summary>
    public class CacheItemEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CacheItemEventArgs"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region, or null.</param>
        public CacheItemEventArgs(string key, string region = null)
        {
            Key = key;
            Region = region;
        }

        /// <summary>
        /// Gets the key.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Gets the region, or null for an item without a region.
        /// </summary>
        public string Region { get; }
    }

    /// <summary>
    /// Event data of a changed cache item.
    /// </summary>
    public class CacheItemChangedEventArgs : CacheItemEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CacheItemChangedEventArgs"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="action">The kind of change.</param>
        public CacheItemChangedEventArgs(string key, CacheItemChangedEventAction action)
            : this(key, null, action)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheItemChangedEventArgs"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="action">The kind of change.</param>
        public CacheItemChangedEventArgs(string key, string region, CacheItemChangedEventAction action)
            : base(key, region)
        {
            Action = action;
        }

        /// <summary>
        /// Gets the kind of change.
        /// </summary>
        public CacheItemChangedEventAction Action { get; }
    }

    /// <summary>
    /// Event data of an item a cache handle removed by itself.
    /// </summary>
    public class CacheItemRemovedEventArgs : CacheItemEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CacheItemRemovedEventArgs"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region, or null.</param>
        /// <param name="reason">Why the item was removed.</param>
        /// <param name="value">The removed value.</param>
        public CacheItemRemovedEventArgs(string key, string region, CacheItemRemovedReason reason, object value)
            : base(key, region)
        {
            Reason = reason;
            Value = value;
        }

        /// <summary>
        /// Gets why the item was removed.
        /// </summary>
        public CacheItemRemovedReason Reason { get; }

        /// <summary>
        /// Gets the removed value.
        /// </summary>
        public object Value { get; }
    }

    /// <summary>
    /// Event data naming a cache region.
    /// </summary>
    public class RegionEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegionEventArgs"/> class.
        /// </summary>
        /// <param name="region">The region.</param>
        public RegionEventArgs(string region)
        {
            Region = region;
        }

        /// <summary>
        /// Gets the region.
        /// </summary>
        public string Region { get; }
    }
}
