/*
 * Shared, short-lived cache of FindObjectsOfType results, so workers, signs and the panel do not
 * each scan the whole scene every pick. Results are kept per type and rescanned once older than
 * the caller's maxAge (unscaled seconds) or after Invalidate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OldMarketAutomation
{
    /// <summary>
    /// Cached lookup of the world's objects by type.
    /// </summary>
    public static class WorldScan
    {
        private sealed class Entry
        {
            public float at;
            public UnityEngine.Object[] items;
        }

        private static readonly Dictionary<Type, Entry> _cache = new Dictionary<Type, Entry>();

        /// <summary>
        /// Returns the active objects of type T, never null. The array may hold objects destroyed
        /// since the scan, which read as null, so callers still null-check each element.
        /// </summary>
        public static T[] Find<T>(float maxAge) where T : UnityEngine.Object
        {
            float now = Time.unscaledTime;
            Entry e;
            if (_cache.TryGetValue(typeof(T), out e) && now - e.at <= maxAge)
                return (T[])e.items;
            T[] found = UnityEngine.Object.FindObjectsOfType<T>() ?? new T[0];
            _cache[typeof(T)] = new Entry { at = now, items = found };
            return found;
        }

        /// <summary>
        /// Drops the cached scans that could contain a T (T itself and its base types), so the next
        /// Find sees objects just spawned or removed.
        /// </summary>
        public static void Invalidate<T>() where T : UnityEngine.Object
        {
            var stale = new List<Type>();
            foreach (Type t in _cache.Keys)
            {
                if (t.IsAssignableFrom(typeof(T))) stale.Add(t);
            }
            foreach (Type t in stale) _cache.Remove(t);
        }
    }
}
