// Stand-in for the managed EC schema library: schemas, classes, relationship classes and
// properties, with small concrete classes to build them in code. Only what the project calls.
using System.Collections.Generic;
using System.Linq;

using Bentley.ECObjects.Instance;

namespace Bentley.ECObjects.Schema
    {
    public enum SchemaMatchType { Exact, LatestWriteCompatible, LatestReadCompatible }

    public enum PrimitiveType { String, Integer, Long, Double, Boolean }

    public interface IECSchemaLocater
        {
        IECSchema LocateSchema (string schemaName, int versionMajor, int versionMinor, SchemaMatchType matchType, IECSchema parentSchema, object context);
        int GetPriority (object context);
        }

    public interface IECCustomAttributeContainer
        {
        IList<IECInstance> GetLocalCustomAttributes ();
        IList<IECInstance> GetLocalPrimaryCustomAttributes ();
        void SetCustomAttribute (IECInstance customAttribute);
        }

    public interface IECSchema : IECNamed
        {
        int VersionMajor { get; }
        int VersionMinor { get; }
        IECClass this[string className] { get; }
        IEnumerable<IECClass> GetClasses ();
        }

    public interface IECClass : IECNamed
        {
        IECSchema Schema { get; }
        IECClass BaseClass { get; }
        IEnumerable<IECClass> DerivedClasses { get; }
        /// <summary>
        /// The property of that name, inherited ones included, or null.
        /// </summary>
        IECProperty this[string propertyName] { get; }
        /// <summary>
        /// The class's own properties; with includeInherited, those of its base classes first.
        /// </summary>
        IEnumerable<IECProperty> Properties (bool includeInherited);
        }

    public interface IECRelationshipClass : IECClass
        {
        IECClass Source { get; }
        IECClass Target { get; }
        }

    public interface IECProperty : IECNamed
        {
        PrimitiveType Type { get; }
        }

    public class ECSchema (string name, int versionMajor, int versionMinor) : IECSchema
        {
        private List<IECClass> m_classes = new List<IECClass> ();

        public string Name { get; } = name;
        public int VersionMajor { get; } = versionMajor;
        public int VersionMinor { get; } = versionMinor;
        public IECClass this[string className] { get { return m_classes.Find (ecClass => ecClass.Name == className); } }

        public IEnumerable<IECClass> GetClasses () { return m_classes; }

        public void AddClass (ECClass ecClass)
            {
            ecClass.Schema = this;
            m_classes.Add (ecClass);
            }
        }

    public class ECClass (string name) : IECClass
        {
        private List<IECProperty> m_properties = new List<IECProperty> ();

        public string Name { get; } = name;
        public IECSchema Schema { get; internal set; }
        public IECClass BaseClass { get; set; }
        public IEnumerable<IECClass> DerivedClasses { get { return Schema.GetClasses ().Where (ecClass => ecClass.BaseClass == this); } }
        public IECProperty this[string propertyName] { get { return Properties (true).FirstOrDefault (property => property.Name == propertyName); } }

        public IEnumerable<IECProperty> Properties (bool includeInherited)
            {
            return (includeInherited && null != BaseClass) ? BaseClass.Properties (true).Concat (m_properties) : m_properties;
            }

        public void AddProperty (ECProperty property) { m_properties.Add (property); }
        }

    public class ECRelationshipClass (string name) : ECClass (name), IECRelationshipClass
        {
        public IECClass Source { get; set; }
        public IECClass Target { get; set; }
        }

    public class ECProperty (string name, PrimitiveType type) : IECProperty
        {
        public string Name { get; } = name;
        public PrimitiveType Type { get; } = type;
        }
    }
