// Stand-in for the managed EC object library: the schema locater registry, named items, the
// enumerable adapter and the exceptions that this project throws. Only what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

using Bentley.ECObjects.Schema;

namespace Bentley.ECObjects
    {
    public interface IECNamed
        {
        string Name { get; }
        }

    public static class ECObjects
        {
        private static List<IECSchemaLocater> s_locaters = new List<IECSchemaLocater> ();

        public static void AddSchemaLocater (IECSchemaLocater locater)
            {
            lock (s_locaters)
                s_locaters.Add (locater);
            }

        /// <summary>
        /// Asks the locaters, the highest priority for the context first; the first schema found wins.
        /// </summary>
        public static IECSchema LocateSchema (string schemaName, int versionMajor, int versionMinor, SchemaMatchType matchType, IECSchema parentSchema, object context)
            {
            IECSchemaLocater[] locaters;
            lock (s_locaters)
                locaters = s_locaters.OrderByDescending (locater => locater.GetPriority (context)).ToArray ();
            return locaters.Select (locater => locater.LocateSchema (schemaName, versionMajor, versionMinor, matchType, parentSchema, context)).FirstOrDefault (schema => null != schema);
            }
        }

    public static class EnumerableAdapter
        {
        public static IEnumerable<TTo> Create<TFrom, TTo> (IEnumerable<TFrom> source)
            {
            return source.Cast<TTo> ();
            }
        }
    }

namespace Bentley.ECObjects.ECObjectsException
    {
    public class SchemaNotFound (string schemaName) : Exception ("Schema not found: " + schemaName)
        {
        }

    public class ClassNotFound (string className, string schemaName) : Exception ("Class not found: " + schemaName + "." + className)
        {
        }

    public class PropertyNotFound (string propertyName) : Exception ("Property not found: " + propertyName)
        {
        }
    }
