// Stand-in for the native SQLite database library that the own code wraps through pointers: it
// opens and creates ECDb files, keeps schemas in its own tables (ec_Schema, ec_Class, ec_Property)
// and the instances of each class in a table of the class, and prepares ECSql by rewriting its
// FROM clauses to those tables. Microsoft.Data.Sqlite does the SQLite work. Native objects are
// structs holding a GCHandle to their worker (see NativeECN.cs), freed when their Db closes.
// Only what the project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using BelnoRex.ECN;
using Microsoft.Data.Sqlite;

namespace BelnoRex.BeSQLite
    {
    public unsafe struct DbFunction
        {
        private IntPtr m_worker;

        internal KeyValuePair<string, Func<object[], object>> Worker { get { return NativeHeap.Worker<KeyValuePair<string, Func<object[], object>>> (m_worker); } }

        public static DbFunction* Create (string name, Func<object[], object> function)
            {
            return (DbFunction*)new NativeHeap ().New (new KeyValuePair<string, Func<object[], object>> (name, function));
            }
        }

    public unsafe struct Db
        {
        private const string KeyColumns = "ECInstanceId, ECClassId, SourceECInstanceId, TargetECInstanceId";
        private static readonly string[] s_sqlTypes = { "TEXT", "INTEGER", "INTEGER", "REAL", "INTEGER" };
        private static readonly Regex s_from = new Regex (@"\bFROM\s+(ONLY\s+)?\[?(\w+)\]?\.\[?(\w+)\]?", RegexOptions.IgnoreCase);
        private static readonly Regex s_parameter = new Regex (@"'(?:[^']|'')*'|\?");
        private IntPtr m_worker;

        private DbWorker Worker { get { return NativeHeap.Worker<DbWorker> (m_worker); } }

        public static string AssetPath { get; private set; }

        public static void Initialize (string assetPath) { AssetPath = assetPath; }

        /// <summary>
        /// Opens an ECDb file; null when it can't be opened or is no ECDb file.
        /// </summary>
        public static Db* OpenDb (string fileName, bool readOnly, bool sharedCache)
            {
            return Open (fileName, readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, sharedCache, null);
            }

        /// <summary>
        /// Creates an ECDb file; null when the file exists or can't be created. A page size that
        /// SQLite does not take leaves its own.
        /// </summary>
        public static Db* CreateNewDb (string fileName, bool utf16, int pageSize)
            {
            string createSql = String.Format (CultureInfo.InvariantCulture, "PRAGMA page_size = {0}; PRAGMA encoding = '{1}';", pageSize, utf16 ? "UTF-16" : "UTF-8")
                + " CREATE TABLE ec_Schema(Id INTEGER PRIMARY KEY, Name TEXT UNIQUE, VersionMajor INTEGER, VersionMinor INTEGER);"
                + " CREATE TABLE ec_Class(Id INTEGER PRIMARY KEY, SchemaId INTEGER, Name TEXT, IsRelationship INTEGER, BaseClass TEXT, Source TEXT, Target TEXT, UNIQUE(SchemaId, Name));"
                + " CREATE TABLE ec_Property(ClassId INTEGER, Name TEXT, Type INTEGER, UNIQUE(ClassId, Name));"
                + " CREATE TABLE ec_Instance(Id INTEGER PRIMARY KEY AUTOINCREMENT)";
            return File.Exists (fileName) ? null : Open (fileName, SqliteOpenMode.ReadWriteCreate, false, createSql);
            }

        private static Db* Open (string fileName, SqliteOpenMode mode, bool sharedCache, string createSql)
            {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder { DataSource = fileName, Mode = mode, Cache = sharedCache ? SqliteCacheMode.Shared : SqliteCacheMode.Default, Pooling = false };
            DbWorker db = new DbWorker { Connection = new SqliteConnection (builder.ToString ()) };
            try
                {
                db.Connection.Open ();
                if (null != createSql)
                    db.Rows (createSql);
                if (0L != (long)db.Scalar ("SELECT COUNT(*) FROM sqlite_master WHERE name = @p0", "ec_Schema"))
                    return (Db*)db.Heap.New (db);
                }
            catch (SqliteException)
                {
                }
            db.Connection.Dispose ();
            return null;
            }

        /// <summary>
        /// Closes the file and frees the Db and its schemas; changes not saved are dropped.
        /// </summary>
        public void CloseDb ()
            {
            Worker.Connection.Dispose ();
            Worker.Heap.Free ();
            }

        public void SaveChanges ()
            {
            if (Worker.InTransaction)
                Worker.Rows ("COMMIT");
            Worker.InTransaction = false;
            }

        public void AddFunction (DbFunction* function) { Worker.Connection.CreateFunction (function->Worker.Key, function->Worker.Value); }

        /// <summary>
        /// The schema of that name in the file, or null; valid until the Db closes.
        /// </summary>
        public ECSchema* GetSchema (string schemaName)
            {
            SchemaWorker schema = Worker.GetSchema (schemaName);
            return (null == schema) ? null : (ECSchema*)schema.Self;
            }

        private static string TableName (ClassWorker ecClass) { return "[" + ecClass.Schema.Name + "." + ecClass.Name + "]"; }

        /// <summary>
        /// Imports a schema, or with update adds its new classes and properties to the schema of
        /// its name and takes its version. False when the schema is in the file already (import)
        /// or is not (update), or the file can't be written.
        /// </summary>
        public bool ImportSchema (ECSchema* schema, bool update)
            {
            DbWorker db = Worker;
            SchemaWorker newSchema = schema->Worker;
            try
                {
                object schemaId = db.Scalar ("SELECT Id FROM ec_Schema WHERE Name = @p0", newSchema.Name);
                if (update == (null == schemaId))
                    return false;

                db.Begin ();
                schemaId = db.Scalar ("INSERT INTO ec_Schema(Name, VersionMajor, VersionMinor) VALUES(@p0, @p1, @p2) ON CONFLICT DO UPDATE SET VersionMajor = @p1, VersionMinor = @p2 RETURNING Id",
                    newSchema.Name, newSchema.VersionMajor, newSchema.VersionMinor);
                foreach (ClassWorker ecClass in newSchema.Classes)
                    {
                    object classId = db.Scalar ("INSERT INTO ec_Class(SchemaId, Name, IsRelationship, BaseClass, Source, Target) VALUES(@p0, @p1, @p2, @p3, @p4, @p5) ON CONFLICT DO UPDATE SET Name = @p1 RETURNING Id",
                        schemaId, ecClass.Name, ecClass.IsRelationship, ecClass.BaseClassName, ecClass.SourceName, ecClass.TargetName);
                    foreach (PropertyWorker property in ecClass.Properties)
                        db.Rows ("INSERT OR IGNORE INTO ec_Property(ClassId, Name, Type) VALUES(@p0, @p1, @p2)", classId, property.Name, (int)property.Type);

                    // A class's table holds its inherited properties too, so a property new to a
                    // base class gets a column in the tables of the classes derived from it.
                    db.Rows ("CREATE TABLE IF NOT EXISTS " + TableName (ecClass) + "(ECInstanceId INTEGER PRIMARY KEY, ECClassId INTEGER, SourceECInstanceId INTEGER, TargetECInstanceId INTEGER)");
                    List<string> columns = db.Rows ("SELECT name FROM pragma_table_info(@p0)", newSchema.Name + "." + ecClass.Name).Select (row => ((string)row[0]).ToUpperInvariant ()).ToList ();
                    foreach (PropertyWorker property in ecClass.AllProperties.Where (property => !columns.Contains (property.Name.ToUpperInvariant ())))
                        db.Rows ("ALTER TABLE " + TableName (ecClass) + " ADD COLUMN [" + property.Name + "] " + s_sqlTypes[(int)property.Type]);
                    }
                }
            catch (SqliteException)
                {
                return false;
                }
            finally
                {
                db.Schemas.Clear ();
                db.Classes.Clear ();
                }
            return true;
            }

        /// <summary>
        /// The instance's new id, or 0 when it can't be written.
        /// </summary>
        public long InsertInstance (StandaloneECInstance* instance)
            {
            DbWorker db = Worker;
            InstanceWorker newInstance = instance->Worker;
            ClassWorker ecClass = newInstance.Class;
            List<PropertyWorker> properties = ecClass.AllProperties.Where (property => newInstance.Values.ContainsKey (property.Name)).ToList ();
            List<object> values = new List<object> { null, ecClass.Id, ecClass.IsRelationship ? newInstance.SourceId : null, ecClass.IsRelationship ? newInstance.TargetId : null };
            values.AddRange (properties.Select (property => newInstance.Values[property.Name]));
            string columns = String.Concat (properties.Select (property => ", [" + property.Name + "]"));
            string parameters = String.Concat (properties.Select ((property, index) => ", @p" + (index + 4)));
            try
                {
                db.Begin ();
                values[0] = newInstance.Id = (long)db.Scalar ("INSERT INTO ec_Instance DEFAULT VALUES RETURNING Id");
                db.Rows ("INSERT INTO " + TableName (ecClass) + "(" + KeyColumns + columns + ") VALUES(@p0, @p1, @p2, @p3" + parameters + ")", values.ToArray ());
                return newInstance.Id;
                }
            catch (SqliteException)
                {
                return 0;
                }
            }

        /// <summary>
        /// Prepares ECSql: FROM ONLY Schema.Class reads the class's table, FROM Schema.Class all
        /// rows of the class and the classes derived from it, in the class's columns. Null when it
        /// names a class that the file lacks or is no valid statement. Close frees it.
        /// </summary>
        public ECSqlStatement* PrepareECSql (string ecSql)
            {
            if (String.IsNullOrEmpty (ecSql))
                return null;

            DbWorker db = Worker;
            ClassWorker fromClass = null;
            bool classesFound = true;
            string sql = s_from.Replace (ecSql, match =>
                {
                SchemaWorker schema = db.GetSchema (match.Groups[2].Value);
                ClassWorker ecClass = (null == schema) ? null : schema.GetClass (match.Groups[3].Value);
                classesFound &= (null != ecClass);
                if (null == ecClass)
                    return match.Value;

                fromClass = fromClass ?? ecClass;
                if (match.Groups[1].Success)
                    return "FROM " + TableName (ecClass);

                string columns = KeyColumns + String.Concat (ecClass.AllProperties.Select (property => ", [" + property.Name + "]"));
                return "FROM (" + String.Join (" UNION ALL ", schema.Classes.Where (derived => derived.IsA (ecClass)).Select (derived => "SELECT " + columns + " FROM " + TableName (derived))) + ")";
                });
            if (!classesFound)
                return null;

            int parameterCount = 0;
            StatementWorker statement = new StatementWorker { Db = db, FromClass = fromClass, Command = db.Connection.CreateCommand () };
            statement.Command.CommandText = s_parameter.Replace (sql, match => ("?" == match.Value) ? "@p" + ++parameterCount : match.Value);
            try
                {
                statement.Command.Prepare ();
                }
            catch (SqliteException)
                {
                statement.Command.Dispose ();
                return null;
                }
            return (ECSqlStatement*)(statement.Self = statement.Heap.New (statement));
            }
        }

    public unsafe struct ECSqlStatement
        {
        private static readonly Type[] s_types = { typeof (string), typeof (int), typeof (long), typeof (double), typeof (bool) };
        private IntPtr m_worker;

        private StatementWorker Worker { get { return NativeHeap.Worker<StatementWorker> (m_worker); } }

        public void BindValue (int index, object value) { Worker.Command.Parameters.AddWithValue ("@p" + index, value ?? DBNull.Value); }

        public bool Step ()
            {
            if (null == Worker.Reader)
                Worker.Reader = Worker.Command.ExecuteReader ();
            return Worker.Reader.Read ();
            }

        public void Reset ()
            {
            Worker.Reader?.Dispose ();
            Worker.Reader = null;
            }

        public void Close ()
            {
            Reset ();
            Worker.Command.Dispose ();
            Worker.Heap.Free ();
            }

        /// <summary>
        /// The current row's value of a column, null when it is NULL or there is no such column.
        /// </summary>
        public object GetValue (string columnName)
            {
            SqliteDataReader reader = Worker.Reader;
            for (int i = 0; i < reader.FieldCount; i++)
                {
                if (String.Equals (reader.GetName (i), columnName, StringComparison.OrdinalIgnoreCase))
                    return reader.IsDBNull (i) ? null : reader.GetValue (i);
                }
            return null;
            }

        /// <summary>
        /// The current row as an instance, valid until Close: of the class that its ECClassId
        /// column names, else of the class that the first FROM names.
        /// </summary>
        public StandaloneECInstance* GetInstance ()
            {
            StatementWorker statement = Worker;
            object classId = GetValue ("ECClassId");
            InstanceWorker instance = new InstanceWorker { Class = (null == classId) ? statement.FromClass : statement.Db.GetClass ((long)classId) };
            instance.Id = Convert.ToInt64 (GetValue ("ECInstanceId"));
            instance.SourceId = Convert.ToInt64 (GetValue ("SourceECInstanceId"));
            instance.TargetId = Convert.ToInt64 (GetValue ("TargetECInstanceId"));
            foreach (PropertyWorker property in instance.Class.AllProperties)
                {
                object value = GetValue (property.Name);
                if (null != value)
                    instance.Values[property.Name] = Convert.ChangeType (value, s_types[(int)property.Type], CultureInfo.InvariantCulture);
                }

            return (StandaloneECInstance*)(instance.Self = statement.Heap.New (instance));
            }
        }

    internal class StatementWorker
        {
        internal DbWorker Db;
        internal SqliteCommand Command;
        internal SqliteDataReader Reader;
        internal ClassWorker FromClass;
        internal NativeHeap Heap = new NativeHeap ();
        internal IntPtr Self;
        }

    internal class DbWorker
        {
        internal SqliteConnection Connection;
        internal NativeHeap Heap = new NativeHeap ();
        internal Dictionary<string, SchemaWorker> Schemas = new Dictionary<string, SchemaWorker> ();
        internal Dictionary<long, ClassWorker> Classes = new Dictionary<long, ClassWorker> ();
        internal bool InTransaction;

        internal object Scalar (string sql, params object[] values) { return Rows (sql, values).FirstOrDefault ()?[0]; }

        internal List<object[]> Rows (string sql, params object[] values)
            {
            List<object[]> rows = new List<object[]> ();
            using SqliteCommand command = Connection.CreateCommand ();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue ("@p" + i, values[i] ?? DBNull.Value);
            using SqliteDataReader reader = command.ExecuteReader ();
            while (reader.Read ())
                {
                object[] row = new object[reader.FieldCount];
                reader.GetValues (row);
                rows.Add (row);
                }
            return rows;
            }

        /// <summary>
        /// Writes wait in a transaction until SaveChanges.
        /// </summary>
        internal void Begin ()
            {
            if (!InTransaction)
                Rows ("BEGIN");
            InTransaction = true;
            }

        internal SchemaWorker GetSchema (string schemaName)
            {
            SchemaWorker schema = null;
            if (null == schemaName || Schemas.TryGetValue (schemaName, out schema))
                return schema;

            List<object[]> schemaRows = Rows ("SELECT Id, VersionMajor, VersionMinor FROM ec_Schema WHERE Name = @p0", schemaName);
            if (0 == schemaRows.Count)
                return null;

            schema = new SchemaWorker (Heap, schemaName, Convert.ToUInt32 (schemaRows[0][1]), Convert.ToUInt32 (schemaRows[0][2]));
            foreach (object[] row in Rows ("SELECT Id, Name, IsRelationship, BaseClass, Source, Target FROM ec_Class WHERE SchemaId = @p0 ORDER BY Id", schemaRows[0][0]))
                Classes[(long)row[0]] = schema.AddClass ((long)row[0], (string)row[1], 0L != (long)row[2], row[3] as string, row[4] as string, row[5] as string);
            foreach (object[] row in Rows ("SELECT ClassId, Name, Type FROM ec_Property WHERE ClassId IN (SELECT Id FROM ec_Class WHERE SchemaId = @p0) ORDER BY rowid", schemaRows[0][0]))
                Classes[(long)row[0]].Properties.Add (new PropertyWorker { Name = (string)row[1], Type = (PrimitiveType)(long)row[2] });

            Schemas[schemaName] = schema;
            return schema;
            }

        internal ClassWorker GetClass (long classId)
            {
            ClassWorker ecClass;
            if (!Classes.TryGetValue (classId, out ecClass))
                {
                GetSchema (Scalar ("SELECT s.Name FROM ec_Class c JOIN ec_Schema s ON s.Id = c.SchemaId WHERE c.Id = @p0", classId) as string);
                Classes.TryGetValue (classId, out ecClass);
                }
            return ecClass;
            }
        }
    }
