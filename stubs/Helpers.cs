// Stand-in for the host's shared library: the helpers that the parts call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class TypeExtensions
    {
        public static bool ImplementsInterface<T>(this Type type) => typeof(T).IsInterface && typeof(T).IsAssignableFrom(type);
    }

    public static class StringExtensions
    {
        /// <summary>
        /// The first length characters, or the whole string where it is shorter.
        /// </summary>
        public static string Left(this string value, int length) => value.Substring(0, Math.Min(length, value.Length));

        /// <summary>
        /// Null-safe: null equals only null.
        /// </summary>
        public static bool EqualsIgnoringCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    public static class TaskHelper
    {
        /// <summary>
        /// Awaiting this always yields, so the rest of the caller runs after its task was returned.
        /// </summary>
        public static YieldAwaitable ForceYielding() => Task.Yield();
    }

    /// <summary>
    /// Answers an entry until it is older than the time to live, then drops it.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly TimeSpan _timeToLive;
        private readonly Dictionary<TKey, (TValue Value, long Stored)> _entries = new();

        public LruCache(TimeSpan timeToLive)
        {
            _timeToLive = timeToLive;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                    _entries[key] = (value, Environment.TickCount64);
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var entry))
                    return default;
                if (Environment.TickCount64 - entry.Stored <= _timeToLive.TotalMilliseconds)
                    return entry.Value;
                _entries.Remove(key);
                return default;
            }
        }
    }

    public static class UriParserHelper
    {
        /// <summary>
        /// The text as an absolute address with a host, or null where it is none.
        /// </summary>
        public static Uri TryParse(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) ? uri : null;
        }
    }
}

namespace Oblatix.ManicTime.Shared
{
    public static class ResourceHelper
    {
        /// <summary>
        /// The text of the calling assembly's embedded resource whose name ends with name; where
        /// several do, the one whose name is shortest.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetStringResource(string name)
        {
            var assembly = System.Reflection.Assembly.GetCallingAssembly();
            var resourceName = System.Linq.Enumerable.MinBy(
                System.Linq.Enumerable.Where(assembly.GetManifestResourceNames(), n => n == name || n.EndsWith("." + name)), n => n.Length)
                ?? throw new System.IO.FileNotFoundException("Embedded resource not found: " + name);
            using var reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(resourceName)!);
            return reader.ReadToEnd();
        }
    }
}
