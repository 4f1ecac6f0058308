/*
 * Gives native memory and database objects a small managed surface. One regexp function is created
 * once and handed out to every database. The enumerator struct steps, restarts and closes a
 * prepared statement through its pointer.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

internal static unsafe class NativeModule
    {
    internal static void Delete (void* block, int size)
        {
        NativeMemory.Free (block);
        }

    internal static void CopyBeInt64Id (BelnoRex.BeInt64Id* target, BelnoRex.BeInt64Id* source)
        {
        *target = *source;
        }
    }

namespace Bentley.ECDbNET
    {
    internal static unsafe class NativeECDbPInvoke
        {
        /// <summary>
        /// Built once when the type is first used, so every database registers the same native
        /// function object.
        /// </summary>
        private static readonly IntPtr s_ecDbManagerDbFunction = new IntPtr (BelnoRex.BeSQLite.DbFunction.Create ("regexp", RegExp));

        /// <summary>
        /// The db function that ECDbManager registers on each ECDb: regexp(pattern, value), which
        /// the ECSql REGEXP operator calls.
        /// </summary>
        internal static IntPtr GetECDbManagerDbFunction ()
            {
            return s_ecDbManagerDbFunction;
            }

        private static object RegExp (object[] args)
            {
            // The first argument is the pattern and the second is the text being tested; both are
            // converted with the invariant culture.
            return Regex.IsMatch (Convert.ToString (args[1], CultureInfo.InvariantCulture), Convert.ToString (args[0], CultureInfo.InvariantCulture));
            }
        }

    /// <summary>
    /// The native data of an ECDbInstanceEnumerator's current statement, a 32-byte block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal unsafe struct ECDbInstanceEnumeratorData
        {
        internal BelnoRex.BeSQLite.ECSqlStatement* m_statement;

        internal bool nextInstance ()
            {
            return m_statement->Step ();
            }

        /// <summary>
        /// The next nextInstance call runs the statement again from its first row.
        /// </summary>
        internal void Reset ()
            {
            m_statement->Reset ();
            }

        /// <summary>
        /// The statement is freed here, so m_statement must not be used after this call.
        /// </summary>
        internal void Destruct ()
            {
            m_statement->Close ();
            }
        }
    }
