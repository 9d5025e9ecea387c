/*
 * Int-to-bool dictionary in which Get yields false, or the given fallback, for an absent key.
 * Append and Put both overwrite an existing entry through the indexer instead of throwing on a
 * duplicate key.
 */
using System.Collections.Generic;

namespace SelbeVel
{
    public class SparseBooleanArray : Dictionary<int, bool>
    {
        public bool Get(int key)
        {
            bool value = false;
            TryGetValue(key, out value);
            return value;
        }
        public bool Get(int key, bool defaultValue)
        {
            bool value = false;
            if (!TryGetValue(key, out value))
                return defaultValue;
            return value;
        }
        public void Append(int key, bool value)
        {
            this[key] = value;
        }
        public void Put(int key, bool value)
        {
            this[key] = value;
        }
    }
}
