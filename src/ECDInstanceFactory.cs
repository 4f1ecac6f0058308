/*
 * Translates between managed EC objects and native BelnoRex.ECN ones. Native class pointers become
 * managed classes through LookupManagedClass, which first resolves the class's schema through
 * LookupManagedSchema and records each resolved pair in both directions. Instance data goes from
 * managed to native through the ConvertManagedInstanceToNative overloads: the IntPtr forms check
 * the handle and delegate to the pointer forms, and the relationship form sets the end ids before
 * the common value copy. Data goes from native to managed through CopyNativeInstanceData.
 * CreateInstance is the hook that subclasses override to choose the managed instance type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.Exceptions;

using ECSchemaReadContext = BelnoRex.ECN.ECSchemaReadContext;
using ECSchemaPtr = System.IntPtr;
using ECClassPtr = System.IntPtr;

namespace Bentley.ECDbNET
    {
    public partial class ECDInstanceFactory : IECInstanceFactory
        {
        #region Private members

        /// <summary>
        /// Filled in pairs by the two Lookup methods. A schema or class is stored both under its
        /// native address and under its managed object. Only the address-keyed maps are read here,
        /// so an address resolved once keeps its managed object for the factory's whole life.
        /// </summary>
        private Dictionary<IECSchema, ECSchemaPtr> m_managedSchemaToNativeSchemaCache = new Dictionary<IECSchema, ECSchemaPtr>();
        private Dictionary<ECSchemaPtr, IECSchema> m_nativeSchemaToManagedSchemaCache = new Dictionary<ECSchemaPtr, IECSchema>();
        private Dictionary<IECClass, ECClassPtr> m_managedClassToNativeClassCache = new Dictionary<IECClass, ECClassPtr>();
        private Dictionary<ECClassPtr, IECClass> m_nativeClassToManagedClassCache = new Dictionary<ECClassPtr, IECClass>();
        unsafe private ECSchemaReadContext* m_schemaReadContext;
        /// <summary>
        /// Passed as the last argument to every LocateSchema call. The enumerator sets it to the
        /// ECDb before the first lookup. Changing it later does not affect schemas that are already
        /// cached.
        /// </summary>
        private System.Object m_managedSchemaContext;
        #endregion
        /// <summary>
        /// Returns the cached schema for this address. Otherwise it asks ECObjects.LocateSchema for
        /// the native name and major/minor version with LatestWriteCompatible matching. A failed
        /// lookup throws through ThrowingPolicy and caches nothing, so the next call for the same
        /// address tries again.
        /// </summary>
        internal unsafe IECSchema LookupManagedSchema(BelnoRex.ECN.ECSchema* ecSchema)
            {
            IECSchema managedSchema = null;
            ECSchemaPtr schemaPtr = new System.IntPtr(ecSchema);
            if (m_nativeSchemaToManagedSchemaCache.TryGetValue(schemaPtr, out managedSchema))
                return managedSchema;

            // The native name is copied into a managed string from its null-terminated c_str
            // buffer. The version numbers are narrowed to int for the managed API.
            managedSchema = Bentley.ECObjects.ECObjects.LocateSchema(new string(ecSchema->GetName()->c_str()), (int)ecSchema->GetVersionMajor(), (int)ecSchema->GetVersionMinor(), SchemaMatchType.LatestWriteCompatible, null, m_managedSchemaContext);
            if (null == managedSchema)
                throw ThrowingPolicy.Apply(new Bentley.ECObjects.ECObjectsException.SchemaNotFound(new string(ecSchema->GetFullSchemaName()->c_str())));

            m_managedSchemaToNativeSchemaCache[managedSchema] = schemaPtr;
            m_nativeSchemaToManagedSchemaCache[schemaPtr] = managedSchema;
            return managedSchema;
            }
        /// <summary>
        /// Resolves the owning schema first, which may throw SchemaNotFound, then indexes the
        /// managed schema by the native class name. For example, a native class "Pipe" is looked up
        /// as managedSchema["Pipe"]. A missing class throws ClassNotFound with that name and the
        /// managed schema's name, and is not cached.
        /// </summary>
        internal unsafe IECClass LookupManagedClass(BelnoRex.ECN.ECClass* ecClass)
            {
            IECClass managedClass = null;
            ECClassPtr classPtr = new System.IntPtr(ecClass);
            if (m_nativeClassToManagedClassCache.TryGetValue(classPtr, out managedClass))
                return managedClass;

            IECSchema managedSchema = LookupManagedSchema(ecClass->GetSchema());
            string className = new string(ecClass->GetName()->c_str());
            managedClass = managedSchema[className];
            if (null == managedClass)
                throw ThrowingPolicy.Apply(new Bentley.ECObjects.ECObjectsException.ClassNotFound(className, managedSchema.Name));

            m_managedClassToNativeClassCache[managedClass] = classPtr;
            m_nativeClassToManagedClassCache[classPtr] = managedClass;
            return managedClass;
            }


        #region Static methods
        /// <summary>
        /// Copies every property value the source enumerates, addressed by its access string, with
        /// Default copy options. CopyInstanceData uses this when the source is not memory-based.
        /// </summary>
        static internal void CopyValueContainerData(IECInstance toInstance, IECInstance fromInstance)
            {
            foreach (IECPropertyValue targetProperty in fromInstance)
                ECInstanceHelper.CopyPropertyValue(targetProperty.AccessString, fromInstance, toInstance, PropertyValueCopyOptions.Default);
            }

        /// <summary>
        /// Exact and LatestReadCompatible map one to one. Any other native value, including Latest,
        /// becomes LatestWriteCompatible.
        /// </summary>
        internal static SchemaMatchType ConvertSchemaMatchTypeToManaged(BelnoRex.ECN.SchemaMatchType nativeMatchType)
            {
            switch (nativeMatchType)
                {
                case BelnoRex.ECN.SchemaMatchType.Exact:
                    return SchemaMatchType.Exact;
                case BelnoRex.ECN.SchemaMatchType.LatestReadCompatible:
                    return SchemaMatchType.LatestReadCompatible;
                default:
                    return SchemaMatchType.LatestWriteCompatible;
                }
            }

        /// <summary>
        /// The reverse mapping sends LatestWriteCompatible to native Latest. A round trip therefore
        /// returns the same managed value: LatestWriteCompatible becomes Latest, and Latest becomes
        /// LatestWriteCompatible again.
        /// </summary>
        internal static BelnoRex.ECN.SchemaMatchType ConvertSchemaMatchTypeToNative(SchemaMatchType managedMatchType)
            {
            switch (managedMatchType)
                {
                case SchemaMatchType.Exact:
                    return BelnoRex.ECN.SchemaMatchType.Exact;
                case SchemaMatchType.LatestWriteCompatible:
                    return BelnoRex.ECN.SchemaMatchType.Latest;
                default:
                    return (managedMatchType == SchemaMatchType.LatestReadCompatible) ? BelnoRex.ECN.SchemaMatchType.LatestReadCompatible : BelnoRex.ECN.SchemaMatchType.Latest;
                }
            }
        #endregion
        /// <summary>
        /// A zero handle returns InvalidECDInstanceHandle without touching anything. Any other
        /// value is reinterpreted, unchecked, as a native relationship instance, so the caller must
        /// pass a pointer of exactly that type.
        /// </summary>
        unsafe public ECOStatus ConvertManagedInstanceToNative(System.IntPtr standaloneECRelationshipInstanceRefPtr, IECRelationshipInstance managedInstance)
            {
            if (System.IntPtr.Zero == standaloneECRelationshipInstanceRefPtr)
                return ECOStatus.InvalidECDInstanceHandle;

            BelnoRex.ECN.StandaloneECRelationshipInstance* ecDRelationshipInstance = (BelnoRex.ECN.StandaloneECRelationshipInstance*) standaloneECRelationshipInstanceRefPtr.ToPointer();

            return this.ConvertManagedInstanceToNative(ecDRelationshipInstance, managedInstance);
            }
        /// <summary>
        /// Same handle check as the relationship form, but the pointer is treated as a plain
        /// StandaloneECInstance and only values are copied.
        /// </summary>
        unsafe public ECOStatus ConvertManagedInstanceToNative(System.IntPtr standaloneECInstanceRefPtr, IECInstance managedInstance)
            {
            if (System.IntPtr.Zero == standaloneECInstanceRefPtr)
                return ECOStatus.InvalidECDInstanceHandle;

            BelnoRex.ECN.StandaloneECInstance* nativeInstance = (BelnoRex.ECN.StandaloneECInstance*) standaloneECInstanceRefPtr.ToPointer();

            return this.ConvertManagedInstanceToNative(nativeInstance, managedInstance);
            }

        /// <summary>
        /// Writes each managed property value into the native instance under its access string.
        /// SetValue results are not inspected, so Success is returned whenever no call throws.
        /// </summary>
        unsafe public ECOStatus ConvertManagedInstanceToNative(BelnoRex.ECN.StandaloneECInstance* nativeInstance, IECInstance managedInstance)
            {
            foreach (IECPropertyValue propertyValue in managedInstance)
                nativeInstance->SetValue(propertyValue.AccessString, propertyValue.Value);
            return ECOStatus.Success;
            }
        /// <summary>
        /// Copies the values and the ids of the source and target, which must be in the file.
        /// </summary>
        unsafe public ECOStatus ConvertManagedInstanceToNative(BelnoRex.ECN.StandaloneECRelationshipInstance* nativeInstance, IECRelationshipInstance managedInstance)
            {
            // Both end ids must be decimal Int64 text, such as "42" giving 42. A non-numeric or
            // null id makes Int64.Parse throw before any value is written.
            nativeInstance->SetSourceId(Int64.Parse(managedInstance.Source.InstanceId, CultureInfo.InvariantCulture));
            nativeInstance->SetTargetId(Int64.Parse(managedInstance.Target.InstanceId, CultureInfo.InvariantCulture));
            // After the ids are set, the relationship is viewed as its base instance type so that
            // the ordinary value copy fills its properties.
            return this.ConvertManagedInstanceToNative((BelnoRex.ECN.StandaloneECInstance*)nativeInstance, managedInstance);
            }
        /// <summary>
        /// Copies the native instance's id and its values of the managed instance's properties.
        /// </summary>
        static internal unsafe void CopyNativeInstanceData(IECInstance toInstance, BelnoRex.ECN.StandaloneECInstance* fromInstance)
            {
            long instanceId = fromInstance->GetInstanceId();
            // An id of 0 counts as "no id", so the managed instance keeps whatever InstanceId it
            // already had. Native id 1234 becomes the string "1234".
            if (0 != instanceId)
                toInstance.InstanceId = instanceId.ToString(CultureInfo.InvariantCulture);

            // Walks the managed class's properties rather than the native ones, reading each by
            // property name. A null native value leaves the managed property as it was.
            foreach (IECProperty property in toInstance.ClassDefinition.Properties(true))
                {
                object value = fromInstance->GetValue(property.Name);
                if (null != value)
                    toInstance[property.Name] = value;
                }
            }

        unsafe public ECDInstanceFactory(ECSchemaReadContext* schemaReadContext)
            {
            m_schemaReadContext = schemaReadContext;
            }
        public ECDInstanceFactory()
            {
            }
        /// <summary>
        /// Set this before the first lookup, because schemas cached earlier are not located again
        /// after a change.
        /// </summary>
        public System.Object LocateSchemaContext
            {
            get { return m_managedSchemaContext; }
            set { m_managedSchemaContext = value; }
            }
        unsafe public ECSchemaReadContext* SchemaReadContext
            {
            get { return m_schemaReadContext; }
            set { m_schemaReadContext = value; }
            }
        /// <summary>
        /// initialPropertyValueCount is ignored. ECDbECDInstanceFactory overrides this method to
        /// return ECDbECDInstance.
        /// </summary>
        virtual public IECInstance CreateInstance(IECClass classForInstance, int initialPropertyValueCount)
            {
            return new Bentley.ECObjects.Instance.StandaloneECDInstance(classForInstance);
            }
        /// <summary>
        /// A memory-based source uses IMemoryBasedECDInstance.CopyInstanceData. Any other source is
        /// copied property by property into toInstance.Instance.
        /// </summary>
        static public void CopyInstanceData(IMemoryBasedECDInstance toInstance, IECInstance fromInstance)
            {
            IMemoryBasedECDInstance managedMemoryBasedInstance = fromInstance as IMemoryBasedECDInstance;
            if (null != managedMemoryBasedInstance)
                IMemoryBasedECDInstance.CopyInstanceData(toInstance, managedMemoryBasedInstance);
            else
                ECDInstanceFactory.CopyValueContainerData(toInstance.Instance, fromInstance);
            }
        }


    }

namespace BelnoRex
    {
    /// <summary>
    /// Eight-byte sequential layout holding one Int64, laid out like the native id type. CopyFrom
    /// hands both pointers to NativeModule.CopyBeInt64Id.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal unsafe struct BeInt64Id
        {
        private Int64 m_id;

        [SpecialName]
        public static void CopyFrom(BeInt64Id* target, BeInt64Id* source)
            {
            NativeModule.CopyBeInt64Id(target, source);
            }
        }
    }
