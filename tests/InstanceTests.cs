/*
 * Exercises ECDbManager's instance operations against a fresh database per test, built through
 * TestDb: inserting, finding by ECSql text or by ECQuery objects, instance counts, distinct
 * values, lazily loaded relationships and the instance factories. Each test owns its TestDb
 * through a using declaration, so the temporary file is released when the test ends. Most checks
 * compare the text TestDb.Describe builds, where each instance is its class name followed by all
 * its property values in parentheses, and unset properties show as empty slots between spaces.
 */
using System;
using System.Linq;

using Bentley.EC.Persistence;
using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.ECObjectsException;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Xunit;

namespace Bentley.ECDbNET.Tests
    {
    public class InstanceTests
        {
        [Fact]
        public void InsertStoresInstancesWithUniqueIds ()
            {
            using TestDb db = new TestDb ();
            // The context is attached only around the two inserts on the next line and detached
            // right after, so the Room inserted later is not expected among the recorded changes.
            InstanceChangeEventContext context = new InstanceChangeEventContext ();
            db.Manager.SetInstanceChangeEventContext (context);
            string[] ids = { db.Insert ("Element").InstanceId, db.Insert ("Wall", "Name", "Wall", "Code", 7, "Height", 2.5, "IsLoadBearing", true).InstanceId };
            db.Manager.SetInstanceChangeEventContext (null);
            // The recorded changes must match the inserted ids one for one and in insert order.
            Assert.Equal (ids, context.Changes.Select (change => change.Value.InstanceId));
            // Element, Wall and Room each get their own id, so three distinct values remain.
            Assert.Equal (3, ids.Append (db.Insert ("Room").InstanceId).Distinct ().Count ());
            // ONLY keeps Wall's own rows; Describe lists the inherited Name and Code before Height
            // and IsLoadBearing, giving "Wall 7 2.5 True".
            Assert.Equal ("Wall(Wall 7 2.5 True)", db.Find ("SELECT * FROM ONLY Test.Wall"));
            // The Foreign schema is never imported, so inserting an instance of its class is
            // expected to throw ClassNotFound.
            ECClass foreign = TestDb.AddClass (new ECSchema ("Foreign", 1, 0), new ECClass ("Thing"));
            Assert.Throws<ClassNotFound> (() => db.Manager.InsertIECInstance (new StandaloneECDInstance (foreign)));
            }

        [Fact]
        public void FindByECSql ()
            {
            using TestDb db = new TestDb ();
            string roomId = db.Insert ("Room", "Name", "Hall", "Area", 12L).InstanceId;
            // The single Room with Area 12 passes the filter, and the result is expected to be an
            // ECDbECDInstance rather than a plain instance.
            ECDbECDInstance found = Assert.IsType<ECDbECDInstance> (db.Manager.FindECDInstances ("SELECT * FROM Test.Room WHERE Area > 10").Single ());
            // Area comes back as the long 12L it was stored as, and the instance's Db is the
            // connection's own ECDb.
            Assert.Equal (new object[] { "Room", roomId, 12L, db.Connection.ECDb }, new[] { found.ClassDefinition.Name, found.InstanceId, found["Area"], found.Db });
            // Null ECSql is expected to yield null, while a query on an unknown class yields an
            // empty sequence instead of throwing.
            Assert.Null (db.Manager.FindECDInstances (null));
            Assert.Empty (db.Manager.FindInstances ("SELECT * FROM Test.Missing"));
            }

        [Fact]
        public void FindByECQuery ()
            {
            using TestDb db = new TestDb ();
            // The two names differ in one letter and both contain an apostrophe, so the equality
            // filter below must tell them apart.
            db.Insert ("Element", "Name", "O'Brien", "Code", 1);
            db.Insert ("Element", "Name", "O'Brian", "Code", 2);
            db.Insert ("Wall", "Name", "Wall", "Height", 2.5);
            // A query on Element also returns the derived Wall; its unset Code and IsLoadBearing
            // appear as empty slots around 2.5.
            Assert.Equal ("Element(O'Brien 1) Element(O'Brian 2) Wall(Wall  2.5 )", db.Find (new ECQuery (db["Element"])));
            ECQuery query = new ECQuery (db["Element"]);
            // With only Code selected, Name stays unset, so the first instance renders as
            // "Element( 1)".
            query.SelectClause.SelectedProperties.Add (db["Element"]["Code"]);
            query.WhereClause.Add (new PropertyExpression (RelationalOperator.EQ, db["Element"]["Name"], "O'Brien"));
            Assert.Equal ("Element( 1)", db.Find (query));
            }

        [Fact]
        public void FindByECQueryWithoutSearchClassOrWithAForeignProperty ()
            {
            using TestDb db = new TestDb ();
            // The query has no search class; the key names Element while the inserted instance is
            // a Wall, and the Wall is still expected back.
            ECQuery byKey = new ECQuery ();
            byKey.WhereClause.Add (new ECKeyExpression (new ECKey ("Test", "Element", db.Insert ("Wall", "Name", "Wall").InstanceId)));
            Assert.Equal ("Wall(Wall   )", db.Find (byKey));
            // An empty query with neither class nor condition finds nothing.
            Assert.Empty (db.Manager.FindInstances (new ECQuery ()));
            // Height belongs to Wall, which is neither Room nor RoomHasElement, so selecting it is
            // expected to throw PropertyNotFound.
            ECQuery twoClasses = new ECQuery (db["Room"], db["RoomHasElement"]);
            twoClasses.SelectClause.SelectedProperties.Add (db["Wall"]["Height"]);
            Assert.Throws<PropertyNotFound> (() => db.Manager.FindInstances (twoClasses));
            }

        [Fact]
        public void HandlerSeesEachInstanceBeforeTheCaller ()
            {
            using TestDb db = new TestDb ();
            db.Insert ("Room", "Name", "Hall");
            db.Insert ("Room", "Name", "Bath");
            // Neither room was given an Area; the handler sets it to 1 on each instance before it
            // reaches the caller, so both render with 1.
            db.Manager.SetOnInstanceChanged (instance => instance["Area"] = 1L);
            Assert.Equal ("Room(Hall 1) Room(Bath 1)", db.Find (new ECQuery (db["Room"])));
            }

        [Fact]
        public void InstanceCounts ()
            {
            using TestDb db = new TestDb ();
            // Wall is inserted twice so its count differs from the others.
            foreach (string className in new[] { "Element", "Wall", "Wall", "Room" })
                db.Insert (className);
            ECQuery query = new ECQuery ();
            // Counts are requested for Element, Missing and Room; the expected text has Element 1
            // (derived Walls not added), Wall 2 although not requested, and no entry for Missing.
            query.ExtendedData[InstanceCountHelper.InstanceCountKey] = new[] { "Element", "Missing", "Room" }.Select (className => new InstanceCountClassSpecifier ("Test", className)).ToList ();
            Assert.Equal ("InstanceCount(Test Element 1) InstanceCount(Test Wall 2) InstanceCount(Test Room 1)", db.Find (query));
            }

        [Fact]
        public void DistinctValues ()
            {
            using TestDb db = new TestDb ();
            // Rows: Hall/10 twice, Hall/20, Bath/10.
            foreach ((string name, long area) in new[] { ("Hall", 10L), ("Hall", 10L), ("Hall", 20L), ("Bath", 10L) })
                db.Insert ("Room", "Name", name, "Area", area);
            ECQuery query = new ECQuery (db["Room"]);
            query.SelectClause.SelectDistinctValues = true;
            query.SelectClause.SelectedProperties.Add (db["Room"]["Name"]);
            // Distinct on Name alone leaves Hall and Bath, so two instances.
            Assert.Equal (2, db.Manager.FindInstances (query).Count ());
            // Adding Area gives Hall/10, Hall/20 and Bath/10: three distinct pairs.
            query.SelectClause.SelectedProperties.Add (db["Room"]["Area"]);
            Assert.Equal (3, db.Manager.FindInstances (query).Count ());
            }

        [Fact]
        public void RelationshipsAreLoadedOnce ()
            {
            using TestDb db = new TestDb ();
            IECRelationshipClass roomHasElement = (IECRelationshipClass)db["RoomHasElement"];
            IECInstance room = db.Insert ("Room", "Name", "Hall");
            foreach (string className in new[] { "Element", "Wall" })
                db.Insert (new ECRelationshipInstance (roomHasElement) { Source = room, Target = db.Insert (className, "Name", className) }, "Side", className + " side");
            ECDbECDInstance foundRoom = (ECDbECDInstance)db.Manager.FindInstances (new ECQuery (db["Room"])).Single ();
            // Relationships are only loaded according to the criteria set on the instance; here
            // forward from Room to its elements.
            foundRoom.RelatedSelectCriteria = new[] { new RelatedInstanceSelectCriteria (roomHasElement, RelatedInstanceDirection.Forward) };
            IECRelationshipInstanceCollection relationships = foundRoom.GetRelationshipInstances ();
            Assert.Equal ("Room(Hall ) RoomHasElement(Element side) Element(Element ) Room(Hall ) RoomHasElement(Wall side) Wall(Wall   )",
                TestDb.Describe (relationships.SelectMany (relationship => new[] { relationship.Source, relationship, relationship.Target })));
            // A second call returns the very same collection, so relationships are loaded once per
            // instance.
            Assert.Same (relationships, foundRoom.GetRelationshipInstances ());
            ECDbECDInstance foundWall = (ECDbECDInstance)db.Manager.FindInstances ("SELECT * FROM ONLY Test.Wall").Single ();
            // Backward from the Wall, the single relationship's Source is the original Room.
            foundWall.RelatedSelectCriteria = new[] { new RelatedInstanceSelectCriteria (roomHasElement, RelatedInstanceDirection.Backward) };
            Assert.Equal (room.InstanceId, foundWall.GetRelationshipInstances ().Single ().Source.InstanceId);
            // A freshly found Room without criteria loads no relationships.
            Assert.Empty (((ECDbECDInstance)db.Manager.FindInstances (new ECQuery (db["Room"])).Single ()).GetRelationshipInstances ());
            }

        [Fact]
        public void InstanceFactory ()
            {
            using TestDb db = new TestDb ();
            IECInstance from = db.Insert ("Room", "Name", "Hall");
            // The plain factory yields a StandaloneECDInstance, while the ECDb factory yields an
            // ECDbECDInstance.
            IECInstance plain = new ECDInstanceFactory ().CreateInstance (db["Room"], 0);
            Assert.IsType<StandaloneECDInstance> (plain);
            Assert.IsType<ECDbECDInstance> (new ECDbECDInstanceFactory ().CreateInstance (db["Room"], 0));
            // Copying data from the stored Room carries its Name into the standalone instance.
            ECDInstanceFactory.CopyInstanceData ((IMemoryBasedECDInstance)plain, from);
            Assert.Equal ("Hall", plain["Name"]);
            // A zero handle is rejected with InvalidECDInstanceHandle.
            Assert.Equal (ECOStatus.InvalidECDInstanceHandle, new ECDInstanceFactory ().ConvertManagedInstanceToNative (IntPtr.Zero, from));
            }
        }
    }
