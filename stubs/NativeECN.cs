// Stand-in for the native EC library that the own code reaches through pointers: schemas, classes,
// instances and the read context that owns what is built in it. Each native object is a struct in
// unmanaged memory whose one field is a GCHandle to the managed worker holding its data; the
// NativeHeap that made it frees it. Only what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

public unsafe struct NativeStringBuffer
    {
    private char* m_chars;

    public char* c_str () { return m_chars; }
    }

namespace BelnoRex
    {
    internal unsafe class NativeHeap
        {
        private List<IntPtr> m_objects = new List<IntPtr> ();
        private Dictionary<string, IntPtr> m_strings = new Dictionary<string, IntPtr> ();

        internal IntPtr New (object worker)
            {
            IntPtr block = Marshal.AllocHGlobal (IntPtr.Size);
            *(IntPtr*)block = GCHandle.ToIntPtr (GCHandle.Alloc (worker));
            m_objects.Add (block);
            return block;
            }

        internal NativeStringBuffer* StringBuffer (string value)
            {
            IntPtr block;
            if (!m_strings.TryGetValue (value, out block))
                {
                m_strings[value] = block = Marshal.AllocHGlobal (IntPtr.Size);
                *(IntPtr*)block = Marshal.StringToHGlobalUni (value);
                }
            return (NativeStringBuffer*)block;
            }

        internal static T Worker<T> (IntPtr handle) { return (T)GCHandle.FromIntPtr (handle).Target; }

        internal void Free (IntPtr block)
            {
            GCHandle.FromIntPtr (*(IntPtr*)block).Free ();
            Marshal.FreeHGlobal (block);
            m_objects.Remove (block);
            }

        internal void Free ()
            {
            foreach (IntPtr block in m_objects.ToArray ())
                Free (block);
            foreach (IntPtr block in m_strings.Values)
                {
                Marshal.FreeHGlobal (*(IntPtr*)block);
                Marshal.FreeHGlobal (block);
                }
            m_strings.Clear ();
            }
        }
    }

namespace BelnoRex.ECN
    {
    public enum SchemaMatchType { Exact, LatestReadCompatible, Latest }

    public enum PrimitiveType { String, Integer, Long, Double, Boolean }

    internal class SchemaWorker
        {
        internal NativeHeap Heap;
        internal IntPtr Self;
        internal string Name;
        internal uint VersionMajor, VersionMinor;
        internal List<ClassWorker> Classes = new List<ClassWorker> ();

        internal SchemaWorker (NativeHeap heap, string name, uint versionMajor, uint versionMinor)
            {
            Heap = heap;
            Name = name;
            VersionMajor = versionMajor;
            VersionMinor = versionMinor;
            Self = heap.New (this);
            }

        internal ClassWorker GetClass (string name) { return Classes.Find (ecClass => ecClass.Name == name); }

        internal ClassWorker AddClass (long id, string name, bool isRelationship, string baseClassName, string sourceName, string targetName)
            {
            ClassWorker ecClass = new ClassWorker { Schema = this, Id = id, Name = name, IsRelationship = isRelationship, BaseClassName = baseClassName, SourceName = sourceName, TargetName = targetName };
            ecClass.Self = Heap.New (ecClass);
            Classes.Add (ecClass);
            return ecClass;
            }
        }

    internal class ClassWorker
        {
        internal SchemaWorker Schema;
        internal IntPtr Self;
        internal string Name, BaseClassName, SourceName, TargetName;
        internal bool IsRelationship;
        internal long Id;
        internal List<PropertyWorker> Properties = new List<PropertyWorker> ();

        internal ClassWorker BaseClass { get { return Schema.GetClass (BaseClassName); } }

        internal IEnumerable<PropertyWorker> AllProperties
            {
            get { return (null == BaseClass) ? Properties : BaseClass.AllProperties.Concat (Properties); }
            }

        internal bool IsA (ClassWorker ecClass) { return this == ecClass || (null != BaseClass && BaseClass.IsA (ecClass)); }
        }

    internal class PropertyWorker
        {
        internal string Name;
        internal PrimitiveType Type;
        }

    internal class InstanceWorker
        {
        internal ClassWorker Class;
        internal Dictionary<string, object> Values = new Dictionary<string, object> ();
        internal IntPtr Self;
        internal long Id, SourceId, TargetId;
        }

    /// <summary>
    /// Owns the schemas built in it; Release frees them and the context.
    /// </summary>
    public unsafe struct ECSchemaReadContext
        {
        private IntPtr m_worker;

        private NativeHeap Heap { get { return NativeHeap.Worker<NativeHeap> (m_worker); } }

        public static ECSchemaReadContext* CreateContext ()
            {
            NativeHeap heap = new NativeHeap ();
            return (ECSchemaReadContext*)heap.New (heap);
            }

        public ECSchema* CreateSchema (string name, uint versionMajor, uint versionMinor) { return (ECSchema*)new SchemaWorker (Heap, name, versionMajor, versionMinor).Self; }

        public void Release () { Heap.Free (); }
        }

    public unsafe struct ECSchema
        {
        private IntPtr m_worker;

        internal SchemaWorker Worker { get { return NativeHeap.Worker<SchemaWorker> (m_worker); } }

        public NativeStringBuffer* GetName () { return Worker.Heap.StringBuffer (Worker.Name); }

        public NativeStringBuffer* GetFullSchemaName () { return Worker.Heap.StringBuffer (String.Format ("{0}.{1:00}.{2:00}", Worker.Name, Worker.VersionMajor, Worker.VersionMinor)); }

        public uint GetVersionMajor () { return Worker.VersionMajor; }

        public uint GetVersionMinor () { return Worker.VersionMinor; }

        public int GetClassCount () { return Worker.Classes.Count; }

        public ECClass* GetClass (int index) { return (ECClass*)Worker.Classes[index].Self; }

        public ECClass* GetClassP (string name) { return ECClass.From (Worker.GetClass (name)); }

        /// <summary>
        /// A new class; its base class, source and target are the classes of those names in the schema.
        /// </summary>
        public ECClass* CreateClass (string name, bool isRelationship, string baseClassName, string sourceName, string targetName)
            {
            return (ECClass*)Worker.AddClass (0, name, isRelationship, baseClassName, sourceName, targetName).Self;
            }
        }

    public unsafe struct ECClass
        {
        private IntPtr m_worker;

        internal ClassWorker Worker { get { return NativeHeap.Worker<ClassWorker> (m_worker); } }

        internal static ECClass* From (ClassWorker worker) { return (null == worker) ? null : (ECClass*)worker.Self; }

        public NativeStringBuffer* GetName () { return Worker.Schema.Heap.StringBuffer (Worker.Name); }

        public ECSchema* GetSchema () { return (ECSchema*)Worker.Schema.Self; }

        public bool IsRelationshipClass () { return Worker.IsRelationship; }

        public ECClass* GetBaseClass () { return From (Worker.BaseClass); }

        public ECClass* GetSource () { return From (Worker.Schema.GetClass (Worker.SourceName)); }

        public ECClass* GetTarget () { return From (Worker.Schema.GetClass (Worker.TargetName)); }

        /// <summary>
        /// The class's own properties, the inherited ones left out.
        /// </summary>
        public int GetPropertyCount () { return Worker.Properties.Count; }

        public NativeStringBuffer* GetPropertyName (int index) { return Worker.Schema.Heap.StringBuffer (Worker.Properties[index].Name); }

        public PrimitiveType GetPropertyType (int index) { return Worker.Properties[index].Type; }

        public void CreatePrimitiveProperty (string name, PrimitiveType type)
            {
            Worker.Properties.Add (new PropertyWorker { Name = name, Type = type });
            }

        /// <summary>
        /// A new instance, for a relationship class also a StandaloneECRelationshipInstance;
        /// Release frees it.
        /// </summary>
        public StandaloneECInstance* CreateInstance ()
            {
            InstanceWorker instance = new InstanceWorker { Class = Worker };
            instance.Self = Worker.Schema.Heap.New (instance);
            return (StandaloneECInstance*)instance.Self;
            }
        }

    public unsafe struct StandaloneECInstance
        {
        private IntPtr m_worker;

        internal InstanceWorker Worker { get { return NativeHeap.Worker<InstanceWorker> (m_worker); } }

        public ECClass* GetClass () { return (ECClass*)Worker.Class.Self; }

        public long GetInstanceId () { return Worker.Id; }

        public object GetValue (string accessString)
            {
            object value;
            Worker.Values.TryGetValue (accessString, out value);
            return value;
            }

        public void SetValue (string accessString, object value) { Worker.Values[accessString] = value; }

        public void Release () { Worker.Class.Schema.Heap.Free (Worker.Self); }
        }

    /// <summary>
    /// The relationship side of an instance of a relationship class: the ids of its source and
    /// target.
    /// </summary>
    public unsafe struct StandaloneECRelationshipInstance
        {
        private IntPtr m_worker;

        private InstanceWorker Worker { get { return NativeHeap.Worker<InstanceWorker> (m_worker); } }

        public long GetSourceId () { return Worker.SourceId; }

        public void SetSourceId (long sourceId) { Worker.SourceId = sourceId; }

        public long GetTargetId () { return Worker.TargetId; }

        public void SetTargetId (long targetId) { Worker.TargetId = targetId; }
        }
    }
