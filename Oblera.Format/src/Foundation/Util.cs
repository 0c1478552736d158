using System;
using System.Collections.Generic;

namespace Oblera.Util
{
    public static class Util
    {
        /// <summary>
        /// Returns the getter's value, or defaultValue when the getter throws (onError gets the exception).
        /// </summary>
        public static T TryGetValue<T>(Func<T> getter, T defaultValue = default, Action<Exception> onError = null)
        {
            try
            {
                return getter();
            }
            catch (Exception e)
            {
                onError?.Invoke(e);
                return defaultValue;
            }
        }
    }

    /// <summary>
    /// A dictionary whose values are lists; Add(key, value) appends to the key's list.
    /// </summary>
    public class DictionaryOfLists<TKey, TValue> : Dictionary<TKey, List<TValue>>
    {
        public void Add(TKey key, TValue value)
        {
            if (!TryGetValue(key, out var list))
                base.Add(key, list = new List<TValue>());
            list.Add(value);
        }
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// Returns the cached value for the key, computing and caching it (null included) when absent.
        /// </summary>
        public static TValue GetOrCompute<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> compute)
        {
            if (dictionary.TryGetValue(key, out var value))
                return value;
            value = compute(key);
            dictionary.Add(key, value);
            return value;
        }

        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            => dictionary.TryGetValue(key, out var value) ? value : default;

        /// <summary>
        /// Adds the pair unless the key is present; returns true when it was added.
        /// </summary>
        public static bool AddIfNotPresent<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
                return false;
            dictionary.Add(key, value);
            return true;
        }

        /// <summary>
        /// Like ToDictionary, but the first item for a key wins instead of throwing.
        /// </summary>
        public static Dictionary<TKey, TValue> ToDictionaryIgnoreDuplicates<T, TKey, TValue>(this IEnumerable<T> source, Func<T, TKey> keySelector, Func<T, TValue> valueSelector)
        {
            var result = new Dictionary<TKey, TValue>();
            foreach (var item in source)
                result.AddIfNotPresent(keySelector(item), valueSelector(item));
            return result;
        }

        public static T PeekOrDefault<T>(this Stack<T> stack)
            => stack.Count > 0 ? stack.Peek() : default;

        public static T PopIfNotEmpty<T>(this Stack<T> stack)
            => stack.Count > 0 ? stack.Pop() : default;
    }
}
