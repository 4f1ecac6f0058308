/*
 * Owns one native database pointer and passes save and close calls through to it for as long as
 * the pointer is non-zero.
 */
using System;

namespace Bentley.ECDbNET
    {
    /// <summary>
    /// Wraps a native BelnoRex.BeSQLite.Db*. Once disposed, SaveChanges and Dispose do nothing.
    /// </summary>
    public unsafe class ECDb : IDisposable
        {
        private IntPtr m_nativeDb;

        public ECDb (IntPtr nativeDb)
            {
            m_nativeDb = nativeDb;
            }

        /// <summary>
        /// Gives the raw pointer unchecked, so after Dispose it is IntPtr.Zero and callers must
        /// test it themselves.
        /// </summary>
        public IntPtr GetECDbP ()
            {
            return m_nativeDb;
            }

        public void SaveChanges ()
            {
            if (IntPtr.Zero != m_nativeDb)
                ((BelnoRex.BeSQLite.Db*)m_nativeDb)->SaveChanges ();
            }

        public void Dispose ()
            {
            if (IntPtr.Zero != m_nativeDb)
                ((BelnoRex.BeSQLite.Db*)m_nativeDb)->CloseDb ();
            // Zeroing after the close turns a second Dispose into a no-op instead of closing the
            // same native object twice.
            m_nativeDb = IntPtr.Zero;
            }
        }
    }
