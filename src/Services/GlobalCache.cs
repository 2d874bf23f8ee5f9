/*
 * Process-wide, thread-safe key/value store shared by the services, used here to hold the parsed
 * color list.
 */
using System.Collections.Concurrent;

namespace MauiApp1.Services
{
    public static class GlobalCache
   {
        private static readonly ConcurrentDictionary<string, object> _cache = new();

        public static void Add(string key, object value)
        {
            // TryAdd leaves an existing entry untouched, so the first value added under a key wins
            // until Remove or Clear is called.
            _cache.TryAdd(key, value);
        }
        
        public static T Get<T>(string key)
        {
            if (_cache.TryGetValue(key, out var value))
            {
                // The cast is not checked, so a stored value of another type throws
                // InvalidCastException. A missing key returns default(T), for example null for a
                // list.
                return (T)value;
            }
            return default;
        }
        
        public static void Remove(string key)
        {
            _cache.TryRemove(key, out _);
        }
        
        public static void Clear()
        {
            _cache.Clear();
        }
    }
}
