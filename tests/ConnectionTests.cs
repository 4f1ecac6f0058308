/*
 * Xunit tests of how ECDb connections are opened, wrapped around a native handle, found again from
 * their repository and closed, and of the connection format and options that describe them. Each
 * test that needs a database builds a TestDb in a using statement, so it is disposed when the test
 * ends. The tests then reopen it in other modes, insert through it and query it with ECSql.
 */
using System;
using System.IO;

using Bentley.ECObjects.Schema;
using Bentley.ECSystem.Repository;
using Xunit;

namespace Bentley.ECDbNET.Tests
    {
    public class ConnectionTests
        {
        [Fact]
        public void EachOpenModeOpensOrCreatesTheFile ()
            {
            using TestDb db = new TestDb ();
            // The "16" suffix keeps this file apart from the test database, so deleting it below
            // leaves db.FileName alone.
            string fileName = db.FileName + "16";
            ECDbManager.ConnectToExistingDb (fileName, new ECDbConnectionOptions { OpenMode = OpenModeOption.Create, Encoding = EncodingOption.Utf16, PageSize = PageSizeOption.Page8K }).Dispose ();
            byte[] header = File.ReadAllBytes (fileName);
            // In the SQLite file header, bytes 16 and 17 hold the page size big-endian: 0x20, 0x00
            // is 8192, matching Page8K. Byte 59 is the low byte of the big-endian text encoding
            // field at offset 56, and 2 there means UTF-16le.
            Assert.Equal (new[] { 0x20, 0x00, 2 }, new int[] { header[16], header[17], header[59] });
            File.Delete (fileName);
            // The test expects Insert to give null once the file is read-only, and a result again
            // under the shared-cache mode.
            db.Open (OpenModeOption.ReadOnly);
            Assert.Null (db.Insert ("Room"));
            db.Open (OpenModeOption.SharedCache);
            Assert.NotNull (db.Insert ("Room"));
            }

        [Fact]
        public void WhatCannotBeOpenedGivesNull ()
            {
            // Path.GetTempFileName creates an empty file, so fileName names a file that exists but
            // holds no database, while the "-missing" name names no file at all. Each way of
            // opening, including a null repository or a zero handle, is expected to give null
            // rather than throw.
            string fileName = Path.GetTempFileName ();
            Assert.Null (ECDbManager.CreateConnection (new RepositoryConnection (new RepositoryIdentifier (fileName + "-missing")), new ConnectionInfo ()));
            Assert.Null (ECDbManager.CreateConnection (null, new ConnectionInfo ()));
            Assert.Null (ECDbManager.CreateConnection (null, IntPtr.Zero));
            Assert.Null (ECDbManager.ConnectToExistingDb (fileName, new ECDbConnectionOptions { OpenMode = OpenModeOption.Create }));
            Assert.Null (ECDbManager.ConnectToExistingDb (fileName));
            File.Delete (fileName);
            }

        [Fact]
        public unsafe void WrappedHandleGetsRegexp ()
            {
            using TestDb db = new TestDb ();
            db.Insert ("Element", "Name", "West wall");
            db.Insert ("Element", "Name", "Door");
            db.Connection.Close ();
            // The managed connection is closed and replaced by one wrapped around a native Db
            // handle opened directly, to show that such a connection still gets REGEXP.
            db.Connection = ECDbManager.CreateConnection (db.Repository, new IntPtr (BelnoRex.BeSQLite.Db.OpenDb (db.FileName, false, false)));
            // '^W' matches "West wall" but not "Door", so only one Element is described.
            Assert.Equal ("Element(West wall )", TestDb.Describe (new ECDbManager (db.Connection).FindInstances ("SELECT * FROM Test.Element WHERE Name REGEXP '^W'")));
            }

        [Fact]
        public unsafe void ConnectionIsFoundAgainAndClosesTheFile ()
            {
            using TestDb db = new TestDb ();
            // The accessor is expected to give back the very connection object TestDb made for its
            // repository.
            Assert.Same (db.Connection, ECDbRepositoryConnectionAccessor.GetFrom (db.Repository));
            db.Insert ("Room");
            BelnoRex.BeSQLite.Db* nativeDb = (BelnoRex.BeSQLite.Db*)db.Connection.ECDb.GetECDbP ();
            // A Room is also inserted through the native Db pointer behind the managed connection.
            nativeDb->InsertInstance (nativeDb->GetSchema ("Test")->GetClassP ("Room")->CreateInstance ());
            // GetEnumerator is called inside a lambda, so no local of this method still refers to
            // the undisposed enumerator. The collection and WaitForPendingFinalizers below can
            // then finalize it before Close runs.
            new Action (() => db.Manager.FindInstances ("SELECT * FROM Test.Room").GetEnumerator ()) ();
            GC.Collect ();
            GC.WaitForPendingFinalizers ();
            db.Connection.Close ();
            db.Connection.Dispose ();
            // After Close and Dispose, the ECDb of the connection is expected to be null.
            Assert.Null (db.Connection.ECDb);
            db.Open (OpenModeOption.ReadWrite);
            // Reopening read-write shows the file was let go, and the test expects exactly one
            // Room in it.
            Assert.Single (db.Manager.FindInstances ("SELECT * FROM Test.Room"));
            }

        [Fact]
        public void ConnectionFormatAndInfoObject ()
            {
            ConnectionFormatInfo format = ECDbConnectionOptions.ConnectionFormat;
            // FileFilter holds description|pattern pairs as file dialogs take them. The first
            // field is the open mode, with one display value for each of the four modes.
            Assert.Equal ("ECDb files (*.ecdb)|*.ecdb|All files (*.*)|*.*, Open mode: Read only, Read and write, Create a new file, Read and write with a shared cache",
                format.FileFilter + ", " + format.Fields[0].DisplayName + ": " + String.Join (", ", format.Fields[0].DisplayValues));
            // Each OpenModeOption value must survive the round trip through ConnectionInfoObject
            // and back into new options.
            foreach (OpenModeOption openMode in Enum.GetValues<OpenModeOption> ())
                Assert.Equal (openMode, new ECDbConnectionOptions (new ECDbConnectionOptions { OpenMode = openMode }.ConnectionInfoObject).OpenMode);
            ConnectionInfo unknown = new ConnectionInfo { Fields = new[] { new ConnectionFieldInfo { ID = "OpenMode", Value = "Append" } } };
            // An OpenMode field value of "Append" is expected to make the constructor throw
            // ArgumentException.
            Assert.Throws<ArgumentException> (() => new ECDbConnectionOptions (unknown));
            }

        [Fact]
        public void InitializeHandsOnTheAssetPathAndRegistersTheLocater ()
            {
            using TestDb db = new TestDb ();
            Assert.Equal (TestDb.AssetPath, BelnoRex.BeSQLite.Db.AssetPath);
            // The registered locater finds schema Test 1.0 when the context is the connection's
            // ECDb. The test expects null when the context is only the file name.
            Assert.NotNull (ECObjects.ECObjects.LocateSchema ("Test", 1, 0, SchemaMatchType.Exact, null, db.Connection.ECDb));
            Assert.Null (ECObjects.ECObjects.LocateSchema ("Test", 1, 0, SchemaMatchType.Exact, null, db.FileName));
            }
        }
    }
