/*
 * Runs an ECQuery, or a raw ECSql string, as a series of ECSql statements and yields one instance
 * per row. The collection builds the statement list when constructed. Each GetEnumerator call
 * makes an enumerator that prepares the statements one at a time, binds the query parameters,
 * steps through the rows and turns each row into an ECDbECDInstance. The enumerator owns the
 * native statement data and saves database changes on Dispose. A handler given to
 * SetOnInstanceChanged is attached to each enumerator created afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECSystem.Repository;

using ECInstanceList = Bentley.ECObjects.Instance.ECInstanceList;
using IECInstance = Bentley.ECObjects.Instance.IECInstance;
using IECRelationshipInstance = Bentley.ECObjects.Instance.IECRelationshipInstance;
using IECRelationshipInstanceCollection = Bentley.ECObjects.Instance.IECRelationshipInstanceCollection;
using IntPtr = System.IntPtr;
using Log = Bentley.Logging.Log;

namespace Bentley.ECDbNET
    {
    internal unsafe partial class ECDbInstanceEnumerator : IEnumerator<IECInstance>
        {
        private ECDbInstanceCollection m_parent;
        /// <summary>
        /// Null when no statement is prepared. Otherwise it holds the current statement in a
        /// separately allocated native block.
        /// </summary>
        private ECDbInstanceEnumeratorData* m_nativeResources;
        private ECQuery m_query;
        /// <summary>
        /// The collection's own list object, shared by every enumerator it creates.
        /// </summary>
        private List<string> m_ecSqlStrings;
        private ECDbECDInstanceFactory m_factory;
        /// <summary>
        /// True when no statement could be prepared. MoveNext and Reset check it before touching
        /// the native data.
        /// </summary>
        private bool m_isEmpty = false;
        /// <summary>
        /// Index in m_ecSqlStrings of the statement now being stepped.
        /// </summary>
        int m_index = 0;
        object System.Collections.IEnumerator.Current { get { return Current; } }
        /// <summary>
        /// Frees the native statement data, which is a 32-byte block, and then saves pending
        /// database changes. The finalizer path logs that Dispose was missed and saves nothing, as
        /// it runs on another thread while the database may be in use.
        /// </summary>
        internal void DisposeNativeResources([MarshalAs(UnmanagedType.U1)] bool calledFromFinalizer)
            {
            if (calledFromFinalizer)
                Log.Logger.error("Someone failed to call Dispose()/delete on a ECDbECDInstanceEnumerator!");

            // The pointer is cleared after the free so that a second Dispose, or the finalizer,
            // does not free the block again.
            if (null != m_nativeResources)
                {
                m_nativeResources->Destruct();
                NativeModule.Delete(m_nativeResources, 32);
                m_nativeResources = null;
                }

            // Changes may have been made to the database during the instance iteration.
            // The changes should be saved to disk or undone.
            if (!calledFromFinalizer)
                m_parent.ECDb.SaveChanges();
            }
        /// <summary>
        /// The first statement is prepared right away. An ECDb with no native handle, or an empty
        /// string list, yields an enumerator whose MoveNext returns false.
        /// </summary>
        internal ECDbInstanceEnumerator(ECDbInstanceCollection parent, List<string> ecSqlStrings, ECQuery query)
            {
            m_parent = parent;
            m_query = query;
            m_ecSqlStrings = ecSqlStrings;
            m_index = 0;
            PrepareNewStatement();
            }

        /// <summary>
        /// Prepares the statement at m_index with the query's values. With no statement left, or
        /// one that can't be prepared, the enumerator is empty.
        /// </summary>
        private void PrepareNewStatement()
            {
            BelnoRex.BeSQLite.Db* db = (BelnoRex.BeSQLite.Db*)m_parent.ECDb.GetECDbP();
            BelnoRex.BeSQLite.ECSqlStatement* statement = null;
            if (null != db && m_index < m_ecSqlStrings.Count)
                statement = db->PrepareECSql(m_ecSqlStrings[m_index]);

            m_isEmpty = (null == statement);
            m_nativeResources = null;
            if (m_isEmpty)
                return;

            if (null != m_query)
                {
                // Parameters are 1-based: ParameterValues[0] binds to ?1. The same values are
                // bound to every statement in the list.
                for (int ii = 0; ii < m_query.ParameterValues.Count; ++ii)
                    statement->BindValue(ii + 1, m_query.ParameterValues[ii]);
                }

            m_nativeResources = (ECDbInstanceEnumeratorData*)NativeMemory.Alloc((nuint)sizeof(ECDbInstanceEnumeratorData));
            m_nativeResources->m_statement = statement;
            }

        internal event PreprocessInstance OnInstanceFound;
        /// <summary>
        /// Steps the current statement. When it runs out, the old native data is freed, the next
        /// string is prepared, and MoveNext recurses. For strings [A, B] where A has two rows and B
        /// has one, calls return A1, A2, B1 and then false. A string that fails to prepare ends the
        /// whole enumeration rather than skipping to later strings.
        /// </summary>
        virtual public bool MoveNext()
            {
            if (m_isEmpty)
                return false;

            if (m_nativeResources->nextInstance())
                return true;

            if (++m_index >= m_ecSqlStrings.Count)
                return false;

            if (m_nativeResources != null)
                {
                m_nativeResources->Destruct();
                NativeModule.Delete(m_nativeResources, 32);
                }

            PrepareNewStatement();
            if (m_isEmpty)
                return false;

            return MoveNext();
            }
        /// <summary>
        /// Restarts only the current statement and does not go back to the first string. After the
        /// enumerator has moved on to B, a Reset replays only B.
        /// </summary>
        virtual public void Reset()
            {
            if (!m_isEmpty)
                m_nativeResources->Reset();
            }
        #region IDisposable Members
        ~ECDbInstanceEnumerator()
            {
            DisposeNativeResources(true);
            }
        /// <summary>
        /// Both branches release the native data. Only the disposing branch saves changes; the
        /// other logs as the finalizer does.
        /// </summary>
        virtual protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
            if (disposing)
                DisposeNativeResources(false);
            else
                DisposeNativeResources(true);
            }
        #endregion
        #region IEnumerator<IECInstance> Members

        /// <summary>
        /// The current row as a new instance, handed to the OnInstanceFound handlers first; for a
        /// count query, an InstanceCount instance.
        /// </summary>
        public IECInstance Current
            {
            // The factory is created once per enumerator, with the ECDb as its locate context, so
            // class lookups are cached across rows. Each read builds a new instance and raises
            // OnInstanceFound again, so reading Current twice gives two objects and two handler
            // calls.
            get
                {
                if (null == m_factory)
                    {
                    m_factory = new ECDbECDInstanceFactory();
                    m_factory.LocateSchemaContext = m_parent.ECDb;
                    }

                BelnoRex.BeSQLite.ECSqlStatement* statement = m_nativeResources->m_statement;
                BelnoRex.ECN.StandaloneECInstance* nativeInstance = statement->GetInstance();
                IECInstance instance;
                if (InstanceCountHelper.IsInstanceCountQuery(m_query))
                    {
                    // A count query produces an InstanceCount instance from the row's class and
                    // its "Count" column instead of copying properties.
                    instance = InstanceCountHelper.CreateInstanceCount(m_factory, nativeInstance->GetClass(), statement->GetValue("Count"));
                    }
                else
                    {
                    instance = m_factory.CreateInstance(m_factory.LookupManagedClass(nativeInstance->GetClass()), 0);
                    ECDInstanceFactory.CopyNativeInstanceData(instance, nativeInstance);
                    }

                ((ECDbECDInstance)instance).Db = m_parent.ECDb;
                if (null != OnInstanceFound)
                    OnInstanceFound(instance);
                return instance;
                }
            }

        /// <summary>
        /// Suppressing finalization keeps the finalizer's "failed to call Dispose" log from firing
        /// after a proper Dispose.
        /// </summary>
        public void Dispose()
            {
            Dispose(true);
            GC.SuppressFinalize(this);
            }
        #endregion
        }

    public unsafe partial class ECDbInstanceCollection : IEnumerable<IECInstance>
        {
        private ECDb m_ecDb;
        private ECQuery m_query;
        private int m_count = -1;
        List<string> m_ecSqlStrings;
        PreprocessInstance m_preprocessInstanceHandler = null;
        /// <summary>
        /// Holds a single raw statement. No ECQuery is kept, so nothing is bound when it runs.
        /// </summary>
        internal ECDbInstanceCollection(ECDb ecDb, string ecSqlString)
            {
            m_ecDb = ecDb;
            m_count = -1;
            m_ecSqlStrings = new List<string>();
            m_ecSqlStrings.Add(ecSqlString);
            }

        /// <summary>
        /// Changes the query it is given: polymorphic search classes that select all properties are
        /// switched to non-polymorphic, and their derived classes are appended to SearchClasses.
        /// </summary>
        internal ECDbInstanceCollection(ECDb ecDb, ECQuery query)
            {
            m_ecDb = ecDb;
            m_query = query;
            m_count = -1;
            m_ecSqlStrings = new List<string>();

            List<IECClass> derivedClasses = new List<IECClass>();

            if (InstanceCountHelper.IsInstanceCountQuery(query))
                {
                // A count query becomes a single statement, whatever the number of search classes.
                m_ecSqlStrings.Add(query.ToInstanceCountECSqlString(m_ecDb));
                }
            else
                {
                for (int ii = 0; ii < query.SearchClasses.Count; ++ii)
                    {
                    // In this case the base class is queried on its own, and each derived class
                    // gets its own statement later.
                    if (query.SearchClasses[ii].IsPolymorphic && query.SelectClause.SelectAllProperties)
                        {
                        query.SearchClasses[ii].IsPolymorphic = false;
                        this.AddDerivedClasses(query.SearchClasses[ii].Class, derivedClasses);
                        }

                    string str = query.ToECSqlString(ii);
                    // The longer pattern is replaced first, so "GetECClassId() as ECClassId"
                    // becomes "ECClassId" rather than "ECClassId as ECClassId".
                    str = str.Replace("GetECClassId() as ECClassId", "ECClassId");
                    str = str.Replace("GetECClassId()", "ECClassId");

                    m_ecSqlStrings.Add(str);
                    }
                }

            // Derived classes from all search classes are gathered without duplicates and appended
            // after the original ones. Statements are then built only from index origCount on. For
            // search class A, with A deriving B and B deriving C, the strings come out as A, B, C,
            // and all three search classes are non-polymorphic.
            if (derivedClasses.Count > 0)
                {
                // Expand the query list with the new set of derived classes and build new query strings
                int origCount = query.SearchClasses.Count;
                for (int ii = 0; ii < derivedClasses.Count; ++ii)
                    {
                    query.SearchClasses.Add(new SearchClass(derivedClasses[ii], false));
                    }

                for (int ii = origCount; ii < query.SearchClasses.Count; ++ii)
                    {
                    string str = query.ToECSqlString(ii);
                    str = str.Replace("GetECClassId() as ECClassId", "ECClassId");
                    str = str.Replace("GetECClassId()", "ECClassId");

                    m_ecSqlStrings.Add(str);
                    }
                }

            for (int ii = 0; ii < m_ecSqlStrings.Count; ++ii)
                {
                Log.Logger.trace (System.String.Format (System.Globalization.CultureInfo.InvariantCulture, "ECSqlString: {0}", m_ecSqlStrings[ii]));
                }
            }
        internal ECDb ECDb { get { return m_ecDb; } }
        internal void SetOnInstanceChanged(PreprocessInstance preprocessInstanceHandler)
            {
            m_preprocessInstanceHandler = preprocessInstanceHandler;
            }

        /// <summary>
        /// Walks the hierarchy depth-first. The Contains check stops a class reached twice, for
        /// example from two search classes, from being added again.
        /// </summary>
        private void AddDerivedClasses(IECClass ecClass, List<IECClass> derivedClasses)
            {
            foreach (IECClass derivedClass in ecClass.DerivedClasses)
                {
                if (derivedClasses.Contains(derivedClass))
                    continue;

                derivedClasses.Add(derivedClass);
                this.AddDerivedClasses(derivedClass, derivedClasses);
                }
            }

        /// <summary>
        /// The non-generic IEnumerable.GetEnumerator routes through here to the typed enumerator.
        /// </summary>
        virtual public IEnumerator RawGetEnumerator()
            {
            return GetEnumerator();
            }

        #region IEnumerable Members
        IEnumerator IEnumerable.GetEnumerator()
            {
            return this.RawGetEnumerator();
            }
        #endregion

        #region IEnumerable<IECInstance> Members

        /// <summary>
        /// Each call gets its own enumerator with its own native statements. The current handler is
        /// attached at creation, so a later SetOnInstanceChanged does not affect enumerators that
        /// already exist.
        /// </summary>
        virtual public IEnumerator<IECInstance> GetEnumerator()
            {

            var ecDbInstanceEnumerator = new ECDbInstanceEnumerator (this, m_ecSqlStrings, m_query);
            if (null != m_preprocessInstanceHandler)
                ecDbInstanceEnumerator.OnInstanceFound += m_preprocessInstanceHandler;

            return ecDbInstanceEnumerator;
            }

        #endregion

        }

    }
