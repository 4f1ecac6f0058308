/*
 * Test fixture for one temporary ECDb file: the constructor creates the file, opens a manager on
 * it and imports the Test 1.0 schema, and Dispose closes the connection and deletes the file.
 * Helpers build the schema, insert instances from name-value pairs and turn query results into
 * comparable text. Open replaces Connection and Manager together, so callers must read them again
 * after reopening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.ECSystem.Repository;
using Xunit;

namespace Bentley.ECDbNET.Tests
    {
    internal sealed class TestDb : IDisposable
        {
        internal const string AssetPath = "test-assets";
        /// <summary>
        /// A random name in the temp folder keeps tests from sharing a file.
        /// </summary>
        internal readonly string FileName = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());
        internal readonly RepositoryConnection Repository;
        internal readonly ECSchema Schema = CreateSchema (0);
        internal ECDbRepositoryConnection Connection;
        internal ECDbManager Manager;

        /// <summary>
        /// As a module initializer this runs when the test assembly loads, before any test opens a
        /// connection.
        /// </summary>
        [ModuleInitializer]
        internal static void SetAssetPath () { ECDbManager.SetAssetPath (AssetPath); }

        internal TestDb ()
            {
            Repository = new RepositoryConnection (new RepositoryIdentifier (FileName));
            Open (OpenModeOption.Create);
            // A failed import fails the test while the fixture is still being built.
            Assert.Equal (BentleyStatus.Success, Manager.ImportSchema (Schema));
            }

        /// <summary>
        /// Element (Name, Code), Wall derived from Element, Room (Name, Area) and RoomHasElement
        /// from Room to Element with Side; only the minor version varies.
        /// </summary>
        internal static ECSchema CreateSchema (int minorVersion)
            {
            ECSchema schema = new ECSchema ("Test", 1, minorVersion);
            ECClass element = AddClass (schema, new ECClass ("Element"), "Name", PrimitiveType.String, "Code", PrimitiveType.Integer);
            AddClass (schema, new ECClass ("Wall") { BaseClass = element }, "Height", PrimitiveType.Double, "IsLoadBearing", PrimitiveType.Boolean);
            ECClass room = AddClass (schema, new ECClass ("Room"), "Name", PrimitiveType.String, "Area", PrimitiveType.Long);
            AddClass (schema, new ECRelationshipClass ("RoomHasElement") { Source = room, Target = element }, "Side", PrimitiveType.String);
            return schema;
            }

        internal static ECClass AddClass (ECSchema schema, ECClass ecClass, params object[] namesAndTypes)
            {
            // Arguments come in name/type pairs, so an odd count would index past the end.
            for (int i = 0; i < namesAndTypes.Length; i += 2)
                ecClass.AddProperty (new ECProperty ((string)namesAndTypes[i], (PrimitiveType)namesAndTypes[i + 1]));
            schema.AddClass (ecClass);
            return ecClass;
            }

        internal static string Describe (IEnumerable<IECInstance> instances)
            {
            // Properties(true) includes inherited ones in order, and unset values render as empty
            // text.
            return String.Join (" ", instances.Select (instance => instance.ClassDefinition.Name + "(" + String.Join (" ", instance.ClassDefinition.Properties (true).Select (property => instance[property.Name])) + ")"));
            }

        internal string Find (string ecSql) { return Describe (Manager.FindInstances (ecSql)); }

        internal string Find (ECQuery query) { return Describe (Manager.FindInstances (query)); }

        /// <summary>
        /// Classes come from the in-memory 1.0 schema, not from what the file currently holds.
        /// </summary>
        internal IECClass this[string className] { get { return Schema[className]; } }

        internal void Open (OpenModeOption openMode)
            {
            // The previous connection, if any, is closed before a new one is made; on the first
            // call it is still null.
            Connection?.Close ();
            Connection = ECDbManager.CreateConnection (Repository, new ECDbConnectionOptions { OpenMode = openMode }.ConnectionInfoObject);
            Manager = new ECDbManager (Connection);
            }

        internal IECInstance Insert (object instanceOrClassName, params object[] accessStringsAndValues)
            {
            // Either a ready instance is used, or a class name is resolved through the 1.0 schema;
            // then the pairs are applied.
            IECInstance instance = instanceOrClassName as IECInstance ?? new StandaloneECDInstance (this[(string)instanceOrClassName]);
            for (int i = 0; i < accessStringsAndValues.Length; i += 2)
                instance[(string)accessStringsAndValues[i]] = accessStringsAndValues[i + 1];
            return Manager.InsertIECInstance (instance);
            }

        public void Dispose ()
            {
            // The connection is released before the file it holds is deleted.
            Connection.Dispose ();
            File.Delete (FileName);
            }
        }
    }
