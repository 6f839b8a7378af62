namespace UIBase
{
    using System;
    using System.Collections.Generic;

    public static class EnumerableExtentions
    {
        /// <summary>
        /// Runs at once and in order; a null sequence throws when enumeration starts.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
