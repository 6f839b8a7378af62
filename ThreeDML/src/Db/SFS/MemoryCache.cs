namespace ThreeDML.Db.SFS
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    class MemoryCache
    {
        private ConcurrentDictionary<string, CacheItem> Items = new ConcurrentDictionary<string, CacheItem>();
        public static bool Disabled { get; set; }

        public T GetOrAdd<T>(string key, Func<T> valueFactory, CachePolicy policy = null)
        {
            // Resolved even when caching is disabled, so every path sees a non-null policy.
            policy = policy ?? CachePolicy.Default;

            if (Disabled)
            {
                return valueFactory();
            }
            else
            {
                // Expired entries are dropped first, so a value is returned only while it is
                // fresh. The cast throws if it was stored with a different type. Under concurrency
                // the factory may run more than once for the same key, though only one result is
                // kept.
                TrimExpired();
                return (T)Items.GetOrAdd(key, s => new CacheItem
                {
                    Data = valueFactory(),
                    AddedAt = DateTime.Now,
                    Policy = policy
                }).Data;
            }
        }

        /// <summary>
        /// The key list is copied first so entries can be removed while iterating.
        /// </summary>
        private void TrimExpired()
        {
            List<string> keysToRemove = Items.Select(kvp => kvp.Key).ToList();

            foreach (string key in keysToRemove)
            {
                // Another thread may have removed the key after the snapshot was taken.
                if (Items.TryGetValue(key, out CacheItem item) && item != null && item.ExpiresAt < DateTime.Now)
                {
                    Items.TryRemove(key, out item);
                }
            }
        }

        class CacheItem
        {
            public object Data { get; set; }
            public CachePolicy Policy { get; set; }
            public DateTime AddedAt { get; set; }

            public DateTime ExpiresAt
            {
                get
                {
                    // Measured from insertion time only; the policy's sliding flag is not
                    // consulted here.
                    return AddedAt.Add(Policy.Expiration);
                }
            }
        }
    }
}
