/*
 * Small helpers over sequences and dictionaries: an eager ForEach, an alias for All, ordering
 * dictionary entries by a reference list of keys, copying key/value pairs into a Dictionary, and a
 * lookup with a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstallerAPI.Extensions
{
    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static bool IsTrueForAll<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.All(predicate);
        }

        /// <summary>
        /// The entries in the order of their keys in <paramref name="order"/>; entries whose key is
        /// not there come last, in their own order.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, TValue>> OrderLike<TValue>(this IDictionary<string, TValue> source,
            IEnumerable<string> order, Func<KeyValuePair<string, TValue>, string> key)
        {
            // Each key maps to the index of its first appearance, so a repeated key keeps its
            // first place; for example, order [b, a, b] gives b→0 and a→1.
            var positions = order.Select((k, i) => new { k, i })
                .GroupBy(p => p.k)
                .ToDictionary(g => g.Key, g => g.First().i);
            // OrderBy is stable, so all unmatched entries share int.MaxValue and keep the
            // dictionary's enumeration order. The result is lazy, so key runs again on every
            // enumeration.
            return source.OrderBy(pair => positions.TryGetValue(key(pair), out var i) ? i : int.MaxValue);
        }

        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            // Two pairs with the same key make this throw, as Enumerable.ToDictionary does.
            return source.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, TValue defaultValue = default(TValue))
        {
            return source.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
