// Stand-in for the repository API (connections, connection info and formats), the named-value
// accessor, logging and the throwing policy. Only what the project calls.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Bentley.ECSystem.Repository
    {
    public class RepositoryIdentifier (string location)
        {
        public string Location { get; } = location;
        }

    public class RepositoryConnection (RepositoryIdentifier repositoryIdentifier)
        {
        public RepositoryIdentifier RepositoryIdentifier { get; } = repositoryIdentifier;
        }

    public class ConnectionFieldInfo
        {
        public string ID { get; set; }
        public string Value { get; set; }
        }

    public class ConnectionInfo
        {
        public ConnectionFieldInfo[] Fields { get; set; }

        public ConnectionFieldInfo GetField (string id) { return (null == Fields) ? null : Array.Find (Fields, field => field.ID == id); }
        }

    public class ConnectionFormatFieldInfo
        {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public bool AllowCustomValue { get; set; }
        public string[] Values { get; set; }
        public string[] DisplayValues { get; set; }
        }

    public class ConnectionFormatInfo
        {
        public enum LocationBrowsingType { FileSystem }

        public LocationBrowsingType LocationBrowsing { get; set; }
        public string FileFilter { get; set; }
        public ConnectionFormatFieldInfo[] Fields { get; set; }
        }
    }

namespace Bentley.Collections
    {
    /// <summary>
    /// A slot, one for each TAccessor, that attaches a value to any object.
    /// </summary>
    public class NamedValueAccessor<TAccessor, TValue> where TValue : class
        {
        private static ConditionalWeakTable<object, TValue> s_values = new ConditionalWeakTable<object, TValue> ();

        public static void SetIn (object container, TValue value) { s_values.AddOrUpdate (container, value); }

        public static TValue GetFrom (object container)
            {
            TValue value;
            s_values.TryGetValue (container, out value);
            return value;
            }
        }
    }

namespace Bentley.Logging
    {
    public static class Log
        {
        public static readonly Logger Logger = new Logger ();
        }

    public class Logger
        {
        public void error (string message) { Trace.TraceError (message); }

        public void trace (string message) { Trace.WriteLine (message); }
        }
    }

namespace Bentley.Exceptions
    {
    public static class ThrowingPolicy
        {
        public static TException Apply<TException> (TException exception) where TException : Exception { return exception; }
        }
    }
