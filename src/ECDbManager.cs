/*
 * Bridges managed ECObjects schemas and instances to a native SQLite-based ECDb reached through
 * unsafe pointers. Schema lookups go first to a per-db cache and then to the native file; a schema
 * found there is turned into a managed ECSchema and the pair is cached. Imports go the other way:
 * a native schema is built from a managed one, and that db's cache is cleared afterwards. Queries
 * become ECDbInstanceCollection enumerations, and when a query names no class, the class is taken
 * from an ECKey criterion. Constructors and static entry points first run a once-per-process setup
 * that registers the schema locater and starts the native database layer, and each db opened or
 * wrapped here gets the manager's SQL functions registered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects;
using Bentley.ECObjects.ECObjectsException;
using Bentley.ECSystem;
using Bentley.ECSystem.Repository;
using Bentley.Exceptions;
using Bentley.Logging;
using Bentley.EC.Persistence.Query;
using Bentley.EC.Persistence.Operations;
using Bentley.EC.Persistence;

/*__PUBLISH_SECTION_START__*/

namespace Bentley.ECDbNET
    {
    public partial class ECDbManager
        {
        /// <summary>
        /// The db behind every lookup, import and insert; set by both constructors and never null
        /// after construction.
        /// </summary>
        private ECDb              m_ecDb;
        /// <summary>
        /// Set only by the connection constructor and null when the manager is built from a bare
        /// ECDb.
        /// </summary>
        private ECDbRepositoryConnection m_ecDbConnection;
        /// <summary>
        /// When non-null, each successful insert is recorded here as an Insert change; null by
        /// default.
        /// </summary>
        private Bentley.EC.Persistence.InstanceChangeEventContext  m_changeEventContext;
        /// <summary>
        /// Handed to the instance collection only by FindInstances(ECQuery), so the ECSql overloads
        /// ignore it.
        /// </summary>
        private PreprocessInstance  m_preprocessInstanceHandler;

        /// <summary>
        /// Checked by constructors and static entry points so that Initialize runs before any
        /// native db is touched.
        /// </summary>
        private static bool   s_isInitialized = false;
        /// <summary>
        /// Read only inside Initialize, so it has effect only if SetAssetPath runs before the first
        /// manager, connection or ConnectToExistingDb call.
        /// </summary>
        private static string s_assetPath = null;

        /// <summary>
        /// Cache-only lookup keyed by this manager's db; it never reads the file, and a miss yields
        /// null.
        /// </summary>
        private IECSchema GetSchemaFromPerDbCache (string schemaName, int majorVersion, int minorVersion, SchemaMatchType schemaMatchType)
            {
            return PerDbCache.GetForDb(m_ecDb).LookupManagedSchema(schemaName, majorVersion, minorVersion, schemaMatchType);
            }

        /// <summary>
        /// Static entry for native callers: a throwaway manager for the db does the work, and the
        /// bool is marshalled as a single byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool                  RetrieveNativeECClass (ECDb ecdb, BelnoRex.ECN.ECClass **nativeClass, IECClass managedClass)
            {
            // Building the manager also triggers first-time initialization if it has not yet run.
            return new ECDbManager(ecdb).RetrieveNativeECClass (nativeClass, managedClass);
            }
            
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool                  RetrieveNativeSchema (ECDb ecdb, BelnoRex.ECN.ECSchema **nativeSchema, IECSchema managedSchema)
            {
            return new ECDbManager(ecdb).RetrieveNativeSchema(nativeSchema, managedSchema);
            }

        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool                  RetrieveNativeSchema (ECDb ecdb, BelnoRex.ECN.ECSchema **nativeSchema, string schemaName)
            {
            return new ECDbManager(ecdb).RetrieveNativeSchema (nativeSchema, schemaName);
            }
            
        [return: MarshalAs (UnmanagedType.U1)]
        private unsafe bool                     RetrieveNativeSchema (BelnoRex.ECN.ECSchema **nativeSchema, IECSchema managedSchema)
            {
            *nativeSchema = PerDbCache.GetForDb(m_ecDb).LookupNativeSchema(managedSchema);
            // A cache hit by managed schema skips the native lookup entirely.
            if (null != *nativeSchema)
                return true;

            // The fallback looks up the file by the managed schema's name alone, and a hit is
            // cached under that managed schema so the next call is a cache hit.
            if (RetrieveNativeSchema (nativeSchema, managedSchema.Name))
                {
                PerDbCache.GetForDb(m_ecDb).Add(managedSchema, *nativeSchema);
                return true;
                }   
            return false;
            }
        
        /// <summary>
        /// Walks the where criteria depth first and makes the class of the first resolvable ECKey
        /// the query's only search class. An ECKey whose schema or class cannot be found is passed
        /// over and the walk goes on to the next criterion.
        /// </summary>
        private void LookForECKeyExpressions (ECQuery query, WhereCriteria whereCriteria)
            {
            for (int i=0; i < whereCriteria.Count; i++)
                {
                WhereCriterion whereCriterion = whereCriteria[i];
                
                ECKeyExpression ecKeyExpression = whereCriterion as ECKeyExpression;
                if (null == ecKeyExpression)
                    {
                    WhereCriteria nestedWhereCriteria = whereCriterion as WhereCriteria;
                    if (null != nestedWhereCriteria)
                        {
                        // Nested groups are searched recursively, in the same order as the top
                        // level.
                        LookForECKeyExpressions (query, nestedWhereCriteria);
                        // This test relies on the query having no search classes on entry, which
                        // is the case when FindInstances calls this; any class present now was
                        // added by the nested call.
                        if (query.SearchClasses.Count > 0)  // found by nested call...break now
                            break;
                        }
                    continue;
                    }

                // Only the first key of the set is used to pick the class.
                ECObjects.Instance.ECKey key = ecKeyExpression.ECKeySet[0];

                // The schema is resolved with version 1.0 and LatestWriteCompatible matching,
                // through this db's cache and file.
                IECSchema ecSchema = LocateSchema (key.SchemaName, 1, 0, SchemaMatchType.LatestWriteCompatible);
                if (null != ecSchema)
                    {
                    IECClass ecClass = ecSchema[key.ClassName];
                    if (null != ecClass)
                        {
                        query.AddSearchClass (ecClass);
                        break;
                        }
                    }
                }
            }
            
        /// <summary>
        /// Copies each local custom attribute of the first container onto the second, skipping
        /// those in the primary list. The source container is not changed here; a null list copies
        /// nothing and a null primary list lets every attribute through.
        /// </summary>
        private static void MoveCustomAttributes(IECCustomAttributeContainer originalContainer, IECCustomAttributeContainer customAttributeContainer)
            {
            IList<IECInstance> list = originalContainer.GetLocalCustomAttributes ();
            IList<IECInstance> prims = originalContainer.GetLocalPrimaryCustomAttributes();
            if (null != list)
                {
                foreach (IECInstance customAttribute in list)
                    {
                    if (null != prims && prims.Contains(customAttribute))
                        continue;
                    customAttributeContainer.SetCustomAttribute (customAttribute);
                    }
                }
            }

        public ECDbManager (ECDbRepositoryConnection connection)
            {
            // A null connection is rejected through ThrowingPolicy rather than by dereferencing
            // its ECDb.
            if (null == connection)
                throw ThrowingPolicy.Apply (new System.ArgumentNullException ("connection"));

            m_ecDb            = connection.ECDb;
            m_changeEventContext  = null;
            m_ecDbConnection = connection;
            
            if (!s_isInitialized)
                Initialize ();
            }

        public ECDbManager (ECDb db)
            {
            if (null == db)
                throw ThrowingPolicy.Apply (new System.ArgumentNullException ("db"));

            m_ecDb                = db;
            m_changeEventContext  = null;
            m_ecDbConnection      = null;
            
            if (!s_isInitialized)
                Initialize ();
            }
            
        /// <summary>
        /// Only the next first-time initialization reads this value; setting it afterwards has no
        /// effect on the native layer.
        /// </summary>
        public static void SetAssetPath (string assetPath)
            {
            s_assetPath = assetPath;
            }

        /// <summary>
        /// Sets the context for generating InstanceChangeEvents.  If this is null, events are not generated.
        /// </summary>
        /// <param name="context"></param>
        public void SetInstanceChangeEventContext (Bentley.EC.Persistence.InstanceChangeEventContext context)
            {
            m_changeEventContext = context;
            }

        /// <summary>
        /// Wraps a native ECDb that is already open instead of opening a file. A null connection
        /// yields null before initialization; the pointer itself is not checked.
        /// </summary>
        public static ECDbRepositoryConnection CreateConnection(RepositoryConnection connection, System.IntPtr nativeECDb)
            {
            if (null == connection)
                return null;

            if (!s_isInitialized)
                Initialize ();

            ECDb ecDb = new ECDb (nativeECDb);
            ECDbRepositoryConnection ecDbConnection = new ECDbRepositoryConnection (connection, ecDb);
            unsafe
                {
                // The SQL functions are registered on the wrapped db, just as ConnectToExistingDb
                // does for dbs it opens.
                BelnoRex.BeSQLite.Db      *db = (BelnoRex.BeSQLite.Db*)ecDb.GetECDbP();
                BelnoRex.BeSQLite.DbFunction* ecFunctionsP = (BelnoRex.BeSQLite.DbFunction*)NativeECDbPInvoke.GetECDbManagerDbFunction();
                dgn_ECDb_RegisterFunctions (db, ecFunctionsP);
                }
            return ecDbConnection;
            }
            
        public static ECDbRepositoryConnection CreateConnection (RepositoryConnection connection, ConnectionInfo connectionInfo)
            {
            if (null == connection)
                return null;

            if (!s_isInitialized)
                Initialize ();

            // The file to open is the repository identifier's location.
            string filename = connection.RepositoryIdentifier.Location;

            ECDb ecDb;
            // Open mode, encoding and page size come from the connection info.
            ECDbConnectionOptions options = new ECDbConnectionOptions(connectionInfo);
            ecDb = ConnectToExistingDb(filename, options);

            // Null when the file could not be opened or created, so callers must check the result.
            if (null == ecDb)
                return null;

            return new ECDbRepositoryConnection(connection, ecDb);
            }

        /// <summary>
        /// Connects to an existing Ecdb
        /// </summary>
        /// <param name="fileName">The name of the file</param>
        /// <returns>The ECDb</returns>
        public static ECDb ConnectToExistingDb(string fileName)
            {
            // Default options, with whatever open mode ECDbConnectionOptions chooses when built
            // without arguments.
            return ConnectToExistingDb (fileName, new ECDbConnectionOptions());
            }

        /// <summary>
        /// Import the ECSchema to the repository file.
        /// </summary>
        /// <param name="schema">The schema </param>
        /// <returns>BentleyStatus</returns>
        public BentleyStatus ImportSchema (IECSchema schema)
            {
            return ImportOrUpdateSchemas (schema, false);
            }

        /// <summary>
        /// Update the ECSchema to the repository file.
        /// </summary>
        /// <param name="schema">The schema </param>
        /// <returns>BentleyStatus</returns>
        public BentleyStatus UpdateSchema (IECSchema schema)
            {
            return ImportOrUpdateSchemas (schema, true);
            }

        /// <summary>
        /// Gets an enumerable that iterates through all IECInstances in the DB that match a provided ECSql query.
        /// </summary>
        /// <param name="ecSqlString">The query.</param>
        /// <returns>An enumeration of instances in the DB that satisfy the query.</returns>
        public IEnumerable<IECInstance> FindInstances (string ecSqlString)
            {
            // Unlike the ECQuery overload, this adds no preprocess handler and does no class
            // inference or validation.
            return EnumerableAdapter.Create <IECInstance, IECInstance> (new ECDbInstanceCollection (m_ecDb, ecSqlString));
            }
            
        /// <summary>
        /// Gets an enumerable that iterates through all IECInstances in the DB that match a provided ECQuery.
        /// </summary>
        /// <param name="query">The ECQuery.</param>
        /// <returns>An enumeration of instances in the DB that satisfy the query.</returns>
        public IEnumerable<IECInstance> FindInstances (ECQuery query)
            {
            // Count and distinct-value queries return early, before search-class inference or
            // property validation.
            if (InstanceCountHelper.IsInstanceCountQuery (query))
                    return GetInstanceCounts (query);
                    
            if (query.SelectClause.SelectDistinctValues)
                return GetDistinctPropertyValues (query);

            // With no classes named, an ECKey criterion may supply one; if none resolves, the
            // query runs with zero search classes.
            if (0 == query.SearchClasses.Count)
                {
                // if we didn't find ourselves, see if they included a 'ECKey='expression in their where clause...use that class as our search class...
                LookForECKeyExpressions (query, query.WhereClause);
                }
            else if (query.SearchClasses.Count > 1)
                {
                // Ensure all selected properties are part of the search classes.
                if (null != query.SelectClause.SelectedProperties)
                    {
                    // With several search classes, each selected property must belong to one of
                    // them, else PropertyNotFound is thrown before any query runs.
                    foreach (IECProperty selectedProperty in query.SelectClause.SelectedProperties)
                        {
                        if (!ECClassHelper.Contains(query.Classes, selectedProperty))
                            throw ThrowingPolicy.Apply (new PropertyNotFound (selectedProperty.Name));
                        }
                    }

                // Where criteria are checked against the classes only when there are some; a
                // single-class query skips both checks.
                if (0 != query.WhereClause.Count)
                    Queries.ValidateWhereCriteria(query.Classes, query.WhereClause);
                }

            ECDbInstanceCollection instances = new ECDbInstanceCollection (m_ecDb, query);
            // The handler is attached to the collection only when one is set.
            if (null != m_preprocessInstanceHandler)
                instances.SetOnInstanceChanged (m_preprocessInstanceHandler);
            return EnumerableAdapter.Create <IECInstance, IECInstance> (instances);
            }
            

        /// <summary>
        /// Gets a collection that iterates through all ECInstances in the DB matching the query string.
        /// </summary>
        ///<param name="ecSqlString">The SQL query string</param>
        /// <returns>Collection of ECInstances based on the query</returns>
        public ECDbInstanceCollection FindECDInstances (string ecSqlString)
            {
            // A null string yields null instead of a collection.
            if (null == ecSqlString)
                return null;

            // The raw collection is returned without the enumerable adapter or preprocess handler.
            return new ECDbInstanceCollection(m_ecDb, ecSqlString);
            }

        /// <summary>
        /// Optionally set a delegate to be called after an instance is selected from disk, before it is returned to the caller.
        /// </summary>
        ///<param name="preprocessInstanceHandler">The method to call</param>
        public void SetOnInstanceChanged (PreprocessInstance preprocessInstanceHandler)
            {
            m_preprocessInstanceHandler = preprocessInstanceHandler;
            }

        public IECInstance InsertIECInstance (IECInstance instance)
            {
            // An empty options dictionary is used.
            return InsertIECInstance (instance, new Dictionary<string, string>());
            }

        /// <summary>
        /// Reading ECDbSchemaLocater.Locater registers it with ECObjects.
        /// </summary>
        private static void Initialize ()
            {
            // Set before the work below, so later calls never repeat it, even if a step below
            // throws.
            s_isInitialized = true;
            ECDbSchemaLocater locater = ECDbSchemaLocater.Locater;
            // The native layer starts with the asset path as it stands at this moment, possibly
            // null.
            BelnoRex.BeSQLite.Db.Initialize (s_assetPath);
            }

        private static unsafe void dgn_ECDb_RegisterFunctions (BelnoRex.BeSQLite.Db* db, BelnoRex.BeSQLite.DbFunction* function)
            {
            // Adds one function to the given native db; callers pass the manager's function object
            // from NativeECDbPInvoke.
            db->AddFunction (function);
            }

        /// <summary>
        /// Opens the file, or with Create makes it with the options' encoding and page size. Null
        /// when it can't be opened or is no ECDb file, or exists already for Create.
        /// </summary>
        public static unsafe ECDb ConnectToExistingDb (string fileName, ECDbConnectionOptions options)
            {
            // This static path may be the first call into the library, so it initializes too.
            if (!s_isInitialized)
                Initialize ();

            BelnoRex.BeSQLite.Db* db;
            // Create makes a new file with UTF-16 when asked and the options' page size; any other
            // mode opens an existing file, read-only for ReadOnly and with a shared cache for
            // SharedCache.
            if (OpenModeOption.Create == options.OpenMode)
                db = BelnoRex.BeSQLite.Db.CreateNewDb (fileName, EncodingOption.Utf16 == options.Encoding, (int)options.PageSize);
            else
                db = BelnoRex.BeSQLite.Db.OpenDb (fileName, OpenModeOption.ReadOnly == options.OpenMode, OpenModeOption.SharedCache == options.OpenMode);

            // A null native handle means the open or create failed, and null is returned with no
            // functions registered.
            if (null == db)
                return null;

            dgn_ECDb_RegisterFunctions (db, (BelnoRex.BeSQLite.DbFunction*)NativeECDbPInvoke.GetECDbManagerDbFunction ());
            return new ECDb (new IntPtr (db));
            }

        /// <summary>
        /// Locates a schema of this ECDb, from the per-db cache, else from the file; null if none.
        /// </summary>
        public unsafe IECSchema LocateSchema (string schemaName, int majorVersion, int minorVersion, SchemaMatchType schemaMatchType)
            {
            // A cache hit is returned directly; otherwise the file is asked by name.
            IECSchema schema = GetSchemaFromPerDbCache (schemaName, majorVersion, minorVersion, schemaMatchType);
            BelnoRex.ECN.ECSchema* nativeSchema;
            // Returns the cached schema, or null when the cache missed and the file has no schema
            // of that name.
            if (null != schema || !RetrieveNativeSchema (&nativeSchema, schemaName))
                return schema;

            schema = CreateManagedSchema (nativeSchema);
            // A file schema that fails the requested version and match type gives null and is not
            // cached, so the next call reads the file again.
            if (!PerDbCache.Matches (schema, schemaName, majorVersion, minorVersion, schemaMatchType))
                return null;

            // A converted schema that matches is cached with its native pointer so later lookups
            // and RetrieveNativeSchema calls skip the file.
            PerDbCache.GetForDb(m_ecDb).Add (schema, nativeSchema);
            return schema;
            }

        /// <summary>
        /// Builds the managed schema in two passes. The first creates every class with its
        /// primitive properties, and the second links base classes and relationship ends by name.
        /// Links wait for the second pass because a class can refer to one that comes later in
        /// native order.
        /// </summary>
        private static unsafe IECSchema CreateManagedSchema (BelnoRex.ECN.ECSchema* nativeSchema)
            {
            // Name and version are copied from the native schema; unsigned versions are cast to
            // int.
            ECSchema schema = new ECSchema (new string (nativeSchema->GetName ()->c_str ()), (int)nativeSchema->GetVersionMajor (), (int)nativeSchema->GetVersionMinor ());
            List<ECClass> classes = new List<ECClass> ();
            for (int i = 0; i < nativeSchema->GetClassCount (); i++)
                {
                BelnoRex.ECN.ECClass* nativeClass = nativeSchema->GetClass (i);
                string className = new string (nativeClass->GetName ()->c_str ());
                // Relationship classes become ECRelationshipClass so the second pass can set their
                // source and target.
                ECClass ecClass = nativeClass->IsRelationshipClass () ? new ECRelationshipClass (className) : new ECClass (className);
                for (int j = 0; j < nativeClass->GetPropertyCount (); j++)
                    ecClass.AddProperty (new ECProperty (new string (nativeClass->GetPropertyName (j)->c_str ()), (PrimitiveType)nativeClass->GetPropertyType (j)));
                schema.AddClass (ecClass);
                classes.Add (ecClass);
                }

            // Base classes, sources and targets are set once all classes exist.
            for (int i = 0; i < classes.Count; i++)
                {
                // Index i matches the native order because the first pass added classes to the
                // list in that order.
                BelnoRex.ECN.ECClass* nativeClass = nativeSchema->GetClass (i);
                if (null != nativeClass->GetBaseClass ())
                    classes[i].BaseClass = schema[new string (nativeClass->GetBaseClass ()->GetName ()->c_str ())];

                ECRelationshipClass relationshipClass = classes[i] as ECRelationshipClass;
                if (null != relationshipClass)
                    {
                    // Source and target are read for every relationship class and resolved by name
                    // within this schema.
                    relationshipClass.Source = schema[new string (nativeClass->GetSource ()->GetName ()->c_str ())];
                    relationshipClass.Target = schema[new string (nativeClass->GetTarget ()->GetName ()->c_str ())];
                    }
                }
            return schema;
            }

        /// <summary>
        /// Asks the native db for a schema by name and reports whether one was found; the out
        /// pointer is null otherwise.
        /// </summary>
        [return: MarshalAs (UnmanagedType.U1)]
        private unsafe bool                     RetrieveNativeSchema (BelnoRex.ECN.ECSchema **nativeSchema, string schemaName)
            {
            *nativeSchema = ((BelnoRex.BeSQLite.Db*)m_ecDb.GetECDbP ())->GetSchema (schemaName);
            return null != *nativeSchema;
            }

        [return: MarshalAs (UnmanagedType.U1)]
        private unsafe bool                     RetrieveNativeECClass (BelnoRex.ECN.ECClass **nativeClass, IECClass managedClass)
            {
            BelnoRex.ECN.ECSchema* nativeSchema;
            *nativeClass = RetrieveNativeSchema (&nativeSchema, managedClass.Schema) ? nativeSchema->GetClassP (managedClass.Name) : null;
            return null != *nativeClass;
            }

        /// <summary>
        /// Imports a native copy of the schema, or with update adds its new classes and properties.
        /// </summary>
        private unsafe BentleyStatus ImportOrUpdateSchemas (IECSchema schema, bool update)
            {
            // The read context owns the native schema built below, and it is released once the
            // import has run.
            BelnoRex.ECN.ECSchemaReadContext* context = BelnoRex.ECN.ECSchemaReadContext.CreateContext ();
            BelnoRex.ECN.ECSchema* nativeSchema = context->CreateSchema (schema.Name, (uint)schema.VersionMajor, (uint)schema.VersionMinor);
            foreach (IECClass ecClass in schema.GetClasses ())
                {
                IECRelationshipClass relationshipClass = ecClass as IECRelationshipClass;
                // Each class carries its relationship flag and its base, source and target names,
                // which are null where the class has none.
                BelnoRex.ECN.ECClass* nativeClass = nativeSchema->CreateClass (ecClass.Name, null != relationshipClass, ecClass.BaseClass?.Name,
                    relationshipClass?.Source.Name, relationshipClass?.Target.Name);
                // Each property is created as primitive, with its type cast by number to the
                // native enum.
                foreach (IECProperty property in ecClass.Properties (false))
                    nativeClass->CreatePrimitiveProperty (property.Name, (BelnoRex.ECN.PrimitiveType)property.Type);
                }

            // With update true the native db merges into an existing schema; with false it imports
            // a new one.
            bool imported = ((BelnoRex.BeSQLite.Db*)m_ecDb.GetECDbP ())->ImportSchema (nativeSchema, update);
            // Released before the result is checked, so the context is freed on success and on
            // failure alike.
            context->Release ();
            if (!imported)
                return BentleyStatus.Error;

            // The cache for this db is dropped after a good import, so later lookups rebuild
            // schemas from the file; a failed import leaves the cache and file unsaved.
            PerDbCache.RemoveFromDb (m_ecDb);
            m_ecDb.SaveChanges ();
            return BentleyStatus.Success;
            }

        /// <summary>
        /// One InstanceCount instance for each class counted; see InstanceCountHelper.
        /// </summary>
        private IEnumerable<IECInstance> GetInstanceCounts (ECQuery query)
            {
            return EnumerableAdapter.Create <IECInstance, IECInstance> (new ECDbInstanceCollection (m_ecDb, query));
            }

        /// <summary>
        /// One instance for each distinct combination of the selected properties' values.
        /// </summary>
        private IEnumerable<IECInstance> GetDistinctPropertyValues (ECQuery query)
            {
            return EnumerableAdapter.Create <IECInstance, IECInstance> (new ECDbInstanceCollection (m_ecDb, query));
            }

        /// <summary>
        /// Inserts the instance (a relationship's source and target first), sets its InstanceId
        /// and saves; null when the file can't be written. The options are not read here.
        /// </summary>
        public unsafe IECInstance InsertIECInstance (IECInstance instance, Dictionary<string, string> options)
            {
            IECClass ecClass = instance.ClassDefinition;
            BelnoRex.ECN.ECClass* nativeClass;
            // The class must already exist in the db's schemas, else ClassNotFound is thrown and
            // nothing is written.
            if (!RetrieveNativeECClass (&nativeClass, ecClass))
                throw ThrowingPolicy.Apply (new ClassNotFound (ecClass.Name, ecClass.Schema.Name));

            ECDInstanceFactory factory = new ECDInstanceFactory ();
            BelnoRex.ECN.StandaloneECInstance* nativeInstance = nativeClass->CreateInstance ();
            IECRelationshipInstance relationshipInstance = instance as IECRelationshipInstance;
            // Relationship instances take the relationship overload, with the native instance
            // pointer cast to its relationship type.
            if (null != relationshipInstance)
                factory.ConvertManagedInstanceToNative ((BelnoRex.ECN.StandaloneECRelationshipInstance*)nativeInstance, relationshipInstance);
            else
                factory.ConvertManagedInstanceToNative (nativeInstance, instance);

            // The native db returns the new row id; 0 means the insert failed.
            long instanceId = ((BelnoRex.BeSQLite.Db*)m_ecDb.GetECDbP ())->InsertInstance (nativeInstance);
            // Released before the id is checked, so the native copy is freed whether the insert
            // succeeded or not.
            nativeInstance->Release ();
            if (0 == instanceId)
                return null;

            // The id is written as invariant decimal text; for example, 42 becomes "42" under any
            // culture.
            instance.InstanceId = instanceId.ToString (CultureInfo.InvariantCulture);
            // The change is recorded only after a good insert.
            if (null != m_changeEventContext)
                m_changeEventContext.AddChange (ChangeType.Insert, instance);
            // Each insert is saved at once, not batched.
            m_ecDb.SaveChanges ();
            return instance;
            }
        }
    }
