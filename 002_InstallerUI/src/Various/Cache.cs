using System;
using System.Collections.Concurrent;

namespace InstallerUI.Various
{
    /// <summary>
    /// Values made once per key and kept for the rest of the run.
    /// </summary>
    internal static class Cache<T>
    {
        private static readonly ConcurrentDictionary<string, T> Values = new ConcurrentDictionary<string, T>();

        public static T GetOrCreate(string key, Func<T> factory)
        {
            return Values.GetOrAdd(key, _ => factory());
        }
    }
}
