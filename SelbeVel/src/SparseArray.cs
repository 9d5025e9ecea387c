/*
 * Int-keyed dictionary with array-style accessors. Get returns default(T) for an absent key, or
 * the caller's fallback in the second overload. Append and Put both assign through the indexer, so
 * an existing key is overwritten rather than rejected.
 */
using System.Collections.Generic;

namespace SelbeVel
{
    public class SparseArray<T> : Dictionary<int, T>
    {
        public SparseArray() : base() { }
        public SparseArray(int capacity) : base(capacity) { }
        public SparseArray(IDictionary<int, T> dictionary) : base(dictionary) { }
        public T Get(int key)
        {
            T value = default(T);
            TryGetValue(key, out value);
            return value;
        }
        public T Get(int key, T defaultValue)
        {
            T value = default(T);
            if (!TryGetValue(key, out value))
                return defaultValue;
            return value;
        }
        public void Append(int key, T value)
        {
            this[key] = value;
        }
        public void Put(int key, T value)
        {
            this[key] = value;
        }
        /// <summary>
        /// Copies every key/value pair into a new dictionary; reference-type values are shared
        /// between the two, not duplicated.
        /// </summary>
        public SparseArray<T> Clone()
        {
            return new SparseArray<T>(this);
        }
    }
}
