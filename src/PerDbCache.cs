/*
 * Remembers, for each ECDb object, which managed schemas have been located and the native schema
 * pointer behind each one. A process-wide concurrent dictionary hands out one cache per ECDb
 * through GetForDb, and RemoveFromDb drops it. Callers Add pairs, then look them up by name and
 * version rule through Matches, or by the managed schema. Only the outer dictionary is
 * thread-safe; the per-db map has no lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Bentley.ECObjects.Schema;

namespace Bentley.ECDbNET
    {
    /// <summary>
    /// The managed and native schemas located in one ECDb; dropped when it closes or changes.
    /// </summary>
    internal unsafe class PerDbCache
        {
        /// <summary>
        /// Keyed by ECDb reference, since ECDb does not override Equals. An entry keeps its ECDb
        /// reachable until RemoveFromDb.
        /// </summary>
        private static ConcurrentDictionary<ECDb, PerDbCache> s_caches = new ConcurrentDictionary<ECDb, PerDbCache> ();
        private Dictionary<IECSchema, IntPtr> m_nativeSchemas = new Dictionary<IECSchema, IntPtr> ();

        internal static PerDbCache GetForDb (ECDb ecDb)
            {
            // Under contention GetOrAdd may build more than one cache, but only one is stored, and
            // every caller gets that one.
            return s_caches.GetOrAdd (ecDb, db => new PerDbCache ());
            }

        internal static void RemoveFromDb (ECDb ecDb)
            {
            PerDbCache cache;
            // Removing a db that has no cache does nothing.
            s_caches.TryRemove (ecDb, out cache);
            }

        /// <summary>
        /// Exact wants the same major and minor version, LatestWriteCompatible the same major and
        /// at least the minor, LatestReadCompatible the same major.
        /// </summary>
        internal static bool Matches (IECSchema schema, string schemaName, int majorVersion, int minorVersion, SchemaMatchType schemaMatchType)
            {
            // Names are compared ordinally and case-sensitively.
            if (schema.Name != schemaName || schema.VersionMajor != majorVersion)
                return false;

            // For a request of 1.0: Exact accepts only 1.0, LatestWriteCompatible accepts 1.0 and
            // 1.1, and LatestReadCompatible, like any other value that reaches the default,
            // accepts every 1.x.
            switch (schemaMatchType)
                {
                case SchemaMatchType.Exact:
                    return schema.VersionMinor == minorVersion;
                case SchemaMatchType.LatestWriteCompatible:
                    return schema.VersionMinor >= minorVersion;
                default:
                    return true;
                }
            }

        internal IECSchema LookupManagedSchema (string schemaName, int majorVersion, int minorVersion, SchemaMatchType schemaMatchType)
            {
            // Returns the first matching key in the dictionary's enumeration order. It does not
            // compare minor versions when several schemas match.
            foreach (IECSchema schema in m_nativeSchemas.Keys)
                {
                if (Matches (schema, schemaName, majorVersion, minorVersion, schemaMatchType))
                    return schema;
                }
            return null;
            }

        internal BelnoRex.ECN.ECSchema* LookupNativeSchema (IECSchema managedSchema)
            {
            IntPtr nativeSchema;
            // Gives a null pointer for a schema that was never added.
            return m_nativeSchemas.TryGetValue (managedSchema, out nativeSchema) ? (BelnoRex.ECN.ECSchema*)nativeSchema : null;
            }

        internal void Add (IECSchema managedSchema, BelnoRex.ECN.ECSchema* nativeSchema)
            {
            // The indexer replaces an existing pointer for the same schema rather than throwing.
            m_nativeSchemas[managedSchema] = new IntPtr (nativeSchema);
            }
        }
    }
