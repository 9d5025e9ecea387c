using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// Android-style map lookups on Dictionary. Called both as an extension,
    /// _bitmapMap.Get(path), and statically, DictionaryExtensions.Get(map, "Keywords").
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The value stored under key, or default(TValue) when the key is absent or null, or the
        /// dictionary is null. Unlike the indexer it never throws.
        /// </summary>
        public static TValue Get<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            if (dictionary == null || key == null || !dictionary.TryGetValue(key, out value))
            {
                return default(TValue);
            }

            return value;
        }

        /// <summary>
        /// The value stored under key, or defaultValue when the key is absent or null, or the
        /// dictionary is null.
        /// </summary>
        public static TValue Get<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            TValue value;
            if (dictionary == null || key == null || !dictionary.TryGetValue(key, out value))
            {
                return defaultValue;
            }

            return value;
        }
    }
}
