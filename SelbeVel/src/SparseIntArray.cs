/*
 * Int-to-int dictionary where Get returns 0, or the supplied fallback, when the key is absent.
 * Append and Put are identical indexer writes that replace any existing value.
 */
using System.Collections.Generic;

namespace SelbeVel
{
    public class SparseIntArray : Dictionary<int, int>
    {
        public int Get(int key)
        {
            int value = 0;
            TryGetValue(key, out value);
            return value;
        }
        public int Get(int key, int defaultValue)
        {
            int value = 0;
            if (!TryGetValue(key, out value))
                return defaultValue;
            return value;
        }
        public void Append(int key, int value)
        {
            this[key] = value;
        }
        public void Put(int key, int value)
        {
            this[key] = value;
        }
    }
}
