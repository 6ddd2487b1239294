/*
 * A dictionary that maps each key to a list of values. It creates the list on the first add and
 * drops a key once removals leave its list empty.
 */
using System;
using System.Collections.Generic;

namespace RestoreData.TreeBrowser
{
    public class MultiDictionary<T, K> : Dictionary<T, List<K>>
    {
        private void EnsureKey(T key)
        {
            // A key stored with a null list, which the inherited indexer allows, is also given a
            // fresh list.
            if (!this.ContainsKey(key))
            {
                this[key] = new List<K>(1);
            }
            else if (this[key] == null)
            {
                this[key] = new List<K>(1);
            }
        }

        public void AddValue(T key, K newItem)
        {
            EnsureKey(key);

            this[key].Add(newItem);
        }

        public void AddValues(T key, IEnumerable<K> newItems)
        {
            EnsureKey(key);

            this[key].AddRange(newItems);
        }

        public bool RemoveValue(T key, K value)
        {
            if (!this.ContainsKey(key))
            {
                return false;
            }

            this[key].Remove(value);

            if (this[key].Count == 0)
            {
                this.Remove(key);
            }

            // True means only that the key existed, not that the value was found and removed.
            return true;
        }

        public bool RemoveAllValue(T key, Predicate<K> match)
        {
            if (!this.ContainsKey(key))
            {
                return false;
            }

            this[key].RemoveAll(match);

            if (this[key].Count == 0)
            {
                this.Remove(key);
            }

            return true;
        }
    }
}
