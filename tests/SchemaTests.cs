/*
 * Checks schema handling in ECDbManager: importing, updating to a higher minor version, and
 * locating schemas by name, version and match rule, both from the manager's cache and after
 * reopening the file. Every test starts from a TestDb that has already imported Test 1.0, so
 * schemas built here with TestDb.CreateSchema differ from it only in the minor version and in
 * whatever a test adds.
 */
using System;
using System.Linq;

using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Xunit;

namespace Bentley.ECDbNET.Tests
    {
    public class SchemaTests
        {
        [Fact]
        public void ImportedSchemaIsInTheFile ()
            {
            using TestDb db = new TestDb ();
            // Test 1.0 is already in the file, so importing it a second time returns Error.
            Assert.Equal (BentleyStatus.Error, db.Manager.ImportSchema (TestDb.CreateSchema (0)));
            // Reopening gives a new manager, so the schema located next is read from the file, not
            // from the earlier manager's cache.
            db.Open (OpenModeOption.ReadWrite);
            IECSchema schema = db.Manager.LocateSchema ("Test", 1, 0, SchemaMatchType.Exact);
            // Each class renders as Name:BaseName(property type pairs), with Source>Target
            // appended for the relationship class; Properties(false) leaves out Wall's inherited
            // Name and Code.
            Assert.Equal ("Element:(Name String Code Integer) Wall:Element(Height Double IsLoadBearing Boolean) Room:(Name String Area Long) RoomHasElement:(Side String)Room>Element",
                String.Join (" ", schema.GetClasses ().Select (ecClass => ecClass.Name + ":" + ecClass.BaseClass?.Name + "(" + String.Join (" ", ecClass.Properties (false).Select (property => property.Name + " " + property.Type)) + ")"
                    + (ecClass is IECRelationshipClass relationshipClass ? relationshipClass.Source.Name + ">" + relationshipClass.Target.Name : ""))));
            }

        [Fact]
        public void UpdateAddsClassesAndProperties ()
            {
            using TestDb db = new TestDb ();
            Assert.NotNull (db.Manager.LocateSchema ("Test", 1, 0, SchemaMatchType.Exact));
            // Version 1.1 adds Color to Element and a Window class derived from Wall.
            ECSchema updated = TestDb.CreateSchema (1);
            ((ECClass)updated["Element"]).AddProperty (new ECProperty ("Color", PrimitiveType.String));
            ECClass window = TestDb.AddClass (updated, new ECClass ("Window") { BaseClass = updated["Wall"] });
            Assert.Equal (BentleyStatus.Success, db.Manager.UpdateSchema (updated));
            // After the update, 1.0 can no longer be found by exact match, and 1.1 contains
            // Window.
            Assert.Null (db.Manager.LocateSchema ("Test", 1, 0, SchemaMatchType.Exact));
            Assert.NotNull (db.Manager.LocateSchema ("Test", 1, 1, SchemaMatchType.Exact)["Window"]);
            db.Insert (new StandaloneECDInstance (window), "Color", "white");
            db.Insert (new StandaloneECDInstance (updated["Wall"]), "Color", "grey");
            // Both derived instances come back from a query on Element; the slots are Name, Code,
            // Color, Height, IsLoadBearing, so only the third is filled.
            Assert.Equal ("Wall(  grey  ) Window(  white  )", db.Find (new ECQuery (updated["Element"])));
            // A schema with a different name cannot update Test, so Error is returned.
            Assert.Equal (BentleyStatus.Error, db.Manager.UpdateSchema (new ECSchema ("Other", 1, 0)));
            }

        [Fact]
        public void LocateSchemaFromTheCacheAndFromTheFile ()
            {
            using TestDb db = new TestDb ();
            IECSchema schema = db.Manager.LocateSchema ("Test", 1, 0, SchemaMatchType.Exact);
            // A second lookup returns the same cached object, even under a different match rule.
            Assert.Same (schema, db.Manager.LocateSchema ("Test", 1, 0, SchemaMatchType.LatestReadCompatible));
            Assert.Null (db.Manager.LocateSchema ("Unknown", 1, 0, SchemaMatchType.LatestReadCompatible));
            db.Open (OpenModeOption.ReadWrite);
            IECSchema reread = db.Manager.LocateSchema ("Test", 1, 0, SchemaMatchType.Exact);
            // After reopening, the schema is read anew, giving a different object that is then
            // cached for later lookups.
            Assert.NotSame (schema, reread);
            Assert.Same (reread, db.Manager.LocateSchema ("Test", 1, 0, SchemaMatchType.Exact));
            }

        [Fact]
        public void MatchRules ()
            {
            using TestDb db = new TestDb ();
            // The file is moved to Test 1.2 before the match rules are checked.
            db.Manager.UpdateSchema (TestDb.CreateSchema (2));
            Func<SchemaMatchType, int, int, bool> found = (matchType, major, minor) => null != db.Manager.LocateSchema ("Test", major, minor, matchType);
            // Expected: Exact finds only 1.2; LatestWriteCompatible accepts 1.1 but not the higher
            // 1.3; LatestReadCompatible accepts 1.9 within major 1 but not major 2; Exact 2.2
            // fails.
            Assert.Equal (new[] { true, false, true, false, true, false, false },
                new[] { found (SchemaMatchType.Exact, 1, 2), found (SchemaMatchType.Exact, 1, 1), found (SchemaMatchType.LatestWriteCompatible, 1, 1), found (SchemaMatchType.LatestWriteCompatible, 1, 3),
                    found (SchemaMatchType.LatestReadCompatible, 1, 9), found (SchemaMatchType.LatestReadCompatible, 2, 2), found (SchemaMatchType.Exact, 2, 2) });
            }
        }
    }
