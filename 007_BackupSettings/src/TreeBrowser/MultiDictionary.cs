/*
 * Maps each key to a list of values, and adds methods to append values and remove them per key. A
 * key is deleted as soon as a removal leaves its list empty.
 */
using System.Collections.Generic;

namespace BackupSettings.TreeBrowser
{
    public class MultiDictionary<T, K> : Dictionary<T, List<K>>
    {
        /// <summary>
        /// Handles both a missing key and a key stored with a null list. New lists start with
        /// capacity 1.
        /// </summary>
        private void EnsureKey(T key)
        {
            if (!ContainsKey(key))
            {
                this[key] = new List<K>(1);
            }
            else
            {
                if (this[key] == null)
                {
                    this[key] = new List<K>(1);
                }
            }
        }

        public void AddValue(T key, K newItem)
        {
            EnsureKey(key);
            this[key].Add(newItem);
        }

        /// <summary>
        /// An empty sequence still creates the key, with an empty list.
        /// </summary>
        public void AddValues(T key, IEnumerable<K> newItems)
        {
            EnsureKey(key);
            this[key].AddRange(newItems);
        }

        /// <summary>
        /// This returns true whenever the key exists, even if the value was not in its list. Only
        /// the first equal occurrence is removed.
        /// </summary>
        public bool RemoveValue(T key, K value)
        {
            if (!ContainsKey(key))
                return false;

            this[key].Remove(value);

            if (this[key].Count == 0)
            {
                Remove(key);
            }
            return true;
        }

        /// <summary>
        /// This removes every value that matches. It returns true when the key exists, even if
        /// nothing matched.
        /// </summary>
        public bool RemoveAllValue(T key, System.Predicate<K> match)
        {
            if (!ContainsKey(key))
                return false;

            this[key].RemoveAll(match);

            if (this[key].Count == 0)
            {
                Remove(key);
            }
            return true;
        }
    }
}
