/*
 * Pairs a RepositoryConnection with the ECDb it opened, registering itself on the connection
 * through ECDbRepositoryConnectionAccessor. Close removes the database from PerDbCache, disposes
 * it and clears the field. Because of that, Close, Dispose and the finalizer can all run more than
 * once, and only the first call does any work.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


using Bentley.Collections;
using Bentley.ECObjects.Schema;
using Bentley.ECSystem.Repository;

namespace Bentley.ECDbNET
    {
    public class ECDbRepositoryConnection : IDisposable
        {
        #region Public members

        public void Close()
            {
            if (null != m_ecDb)
                {
                // The cache entry is removed before the database is disposed.
                PerDbCache.RemoveFromDb(m_ecDb);
                m_ecDb.Dispose();
                m_ecDb = null;
                }
            }

        public RepositoryConnection Connection
            {
            get { return m_repositoryConnection; }
            }

        public ECDb ECDb
            {
            get { return m_ecDb; }
            }

        public ECDbRepositoryConnection(RepositoryConnection repositoryConnection, ECDb ecDb)
            {
            m_repositoryConnection = repositoryConnection;
            m_ecDb = ecDb;

            // Registration lets code holding only the RepositoryConnection reach this wrapper.
            ECDbRepositoryConnectionAccessor.SetIn(m_repositoryConnection, this);
            }
        ~ECDbRepositoryConnection()
            {
            Close();
            }

        /// <summary>
        /// Closes the database either way. Close also runs from the finalizer, where the database
        /// object may already have been finalized.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
            Close();
            }
        public void Dispose()
            {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            }
        #endregion

        #region Private members
        private RepositoryConnection m_repositoryConnection;
        private ECDb m_ecDb;
        #endregion
        }
    }
