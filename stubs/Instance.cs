// Stand-in for the managed EC instance library: instances with values by access string,
// relationship instances, keys and the copy helpers. Only what the project calls.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Bentley.ECObjects.ECObjectsException;
using Bentley.ECObjects.Schema;

namespace Bentley.ECObjects.Instance
    {
    public enum ECOStatus { Success, InvalidECDInstanceHandle }

    public enum PropertyValueCopyOptions { Default }

    public interface IECPropertyValue
        {
        string AccessString { get; }
        object Value { get; }
        }

    /// <summary>
    /// An instance of a class; enumerating it gives the values that are set.
    /// </summary>
    public interface IECInstance : IEnumerable<IECPropertyValue>
        {
        IECClass ClassDefinition { get; }
        string InstanceId { get; set; }
        /// <summary>
        /// The value of a property of the class, null when it is not set.
        /// </summary>
        object this[string accessString] { get; set; }
        }

    public interface IMemoryBasedECDInstance
        {
        IECInstance Instance { get; }

        static void CopyInstanceData (IMemoryBasedECDInstance toInstance, IMemoryBasedECDInstance fromInstance)
            {
            foreach (IECPropertyValue propertyValue in fromInstance.Instance)
                ECInstanceHelper.CopyPropertyValue (propertyValue.AccessString, fromInstance.Instance, toInstance.Instance, PropertyValueCopyOptions.Default);
            }
        }

    public interface IECInstanceFactory
        {
        IECInstance CreateInstance (IECClass classForInstance, int initialPropertyValueCount);
        }

    public interface IECRelationshipInstance : IECInstance
        {
        IECInstance Source { get; set; }
        IECInstance Target { get; set; }
        }

    public interface IECRelationshipInstanceCollection : ICollection<IECRelationshipInstance>
        {
        }

    public class ECRelationshipInstanceCollection : Collection<IECRelationshipInstance>, IECRelationshipInstanceCollection
        {
        public ECRelationshipInstanceCollection (IECInstance instance)
            {
            }
        }

    public class StandaloneECDInstance (IECClass ecClass) : IECInstance, IMemoryBasedECDInstance
        {
        private Dictionary<string, object> m_values = new Dictionary<string, object> ();
        private IECRelationshipInstanceCollection m_relationships;

        public IECClass ClassDefinition { get; } = ecClass;
        public string InstanceId { get; set; }
        public IECInstance Instance { get { return this; } }

        public object this[string accessString]
            {
            get { return m_values.GetValueOrDefault (accessString); }
            set { m_values[accessString] = (null != ClassDefinition[accessString]) ? value : throw new PropertyNotFound (accessString); }
            }

        public virtual IECRelationshipInstanceCollection GetRelationshipInstances ()
            {
            return m_relationships ??= new ECRelationshipInstanceCollection (this);
            }

        public IEnumerator<IECPropertyValue> GetEnumerator ()
            {
            foreach (KeyValuePair<string, object> value in m_values)
                yield return new PropertyValue (value.Key, value.Value);
            }

        IEnumerator IEnumerable.GetEnumerator () { return GetEnumerator (); }

        private class PropertyValue (string accessString, object value) : IECPropertyValue
            {
            public string AccessString { get; } = accessString;
            public object Value { get; } = value;
            }
        }

    public class ECRelationshipInstance (IECRelationshipClass relationshipClass) : StandaloneECDInstance (relationshipClass), IECRelationshipInstance
        {
        public IECInstance Source { get; set; }
        public IECInstance Target { get; set; }
        }

    public class ECKey (string schemaName, string className, string instanceId)
        {
        public string SchemaName { get; } = schemaName;
        public string ClassName { get; } = className;
        public string InstanceId { get; } = instanceId;
        }

    public class ECInstanceList : List<IECInstance>
        {
        }

    public static class ECInstanceHelper
        {
        public static void CopyPropertyValue (string accessString, IECInstance fromInstance, IECInstance toInstance, PropertyValueCopyOptions options)
            {
            toInstance[accessString] = fromInstance[accessString];
            }
        }
    }
