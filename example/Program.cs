// Runs the library's jobs once on a new file in the temporary folder and prints what each gave back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Bentley.EC.Persistence.Query;
using Bentley.ECDbNET;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.ECSystem.Repository;

ECClass element = new ECClass ("Element"), wall = new ECClass ("Wall") { BaseClass = element }, room = new ECClass ("Room");
ECRelationshipClass roomHasElement = new ECRelationshipClass ("RoomHasElement") { Source = room, Target = element };
element.AddProperty (new ECProperty ("Name", PrimitiveType.String));
wall.AddProperty (new ECProperty ("Height", PrimitiveType.Double));
room.AddProperty (new ECProperty ("Name", PrimitiveType.String));
roomHasElement.AddProperty (new ECProperty ("Side", PrimitiveType.String));
ECSchema schema = new ECSchema ("Building", 1, 0), updated = new ECSchema ("Building", 1, 1);
foreach (ECClass ecClass in new[] { element, wall, room, roomHasElement })
    {
    schema.AddClass (ecClass);
    updated.AddClass (ecClass);
    }
updated.AddClass (new ECClass ("Window") { BaseClass = element });

// Writes the title, then one indented line per instance: class name, instance id, and each set
// value as AccessString=Value, joined by commas.
void Print (string title, IEnumerable<IECInstance> instances)
    {
    Console.WriteLine (title);
    foreach (IECInstance instance in instances)
        Console.WriteLine ("    {0} {1} {2}", instance.ClassDefinition.Name, instance.InstanceId, String.Join (", ", instance.Select (value => value.AccessString + "=" + value.Value)));
    }

string fileName = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());
RepositoryConnection repository = new RepositoryConnection (new RepositoryIdentifier (fileName));
using (ECDbRepositoryConnection connection = ECDbManager.CreateConnection (repository, new ECDbConnectionOptions { OpenMode = OpenModeOption.Create }.ConnectionInfoObject))
    {
    ECDbManager manager = new ECDbManager (connection);
    Console.WriteLine ("Created {0}, imported the schema: {1}", fileName, manager.ImportSchema (schema));
    // Sets just one property before inserting, and returns whatever InsertIECInstance gives back.
    // It closes over manager, so it is only valid inside this using block.
    IECInstance Insert (IECInstance instance, string accessString, object value)
        {
        instance[accessString] = value;
        return manager.InsertIECInstance (instance);
        }
    IECInstance kitchen = Insert (new StandaloneECDInstance (room), "Name", "Kitchen");
    Insert (new StandaloneECDInstance (room), "Name", "Hall");
    Insert (new StandaloneECDInstance (room), "Name", "Hall");
    // The wall and the door each become the target of a RoomHasElement from the kitchen with Side
    // set to north. Wall qualifies as a target because it derives from Element.
    foreach (IECInstance target in new[] { Insert (new StandaloneECDInstance (wall), "Name", "West wall"), Insert (new StandaloneECDInstance (element), "Name", "Door") })
        Insert (new ECRelationshipInstance (roomHasElement) { Source = kitchen, Target = target }, "Side", "north");

    Print ("ECSql, elements whose name matches '^W':", manager.FindInstances ("SELECT * FROM Building.Element WHERE Name REGEXP '^W'"));
    Print ("ECQuery, all elements:", manager.FindInstances (new ECQuery (element)));
    ECQuery query = new ECQuery (room);
    query.SelectClause.SelectedProperties.Add (room["Name"]);
    query.WhereClause.Add (new PropertyExpression (RelationalOperator.EQ, room["Name"], "Kitchen"));
    Print ("ECQuery, the name of the room named Kitchen:", manager.FindInstances (query));
    // The nested object initializer fills the SelectClause that the new ECQuery already has,
    // rather than replacing it.
    Print ("Distinct room names:", manager.FindInstances (new ECQuery (room) { SelectClause = { SelectedProperties = { room["Name"] }, SelectDistinctValues = true } }));
    query = new ECQuery ();
    // This query names no class. The key, together with an array of specifiers, is what
    // InstanceCountHelper.IsInstanceCountQuery looks for.
    query.ExtendedData[InstanceCountHelper.InstanceCountKey] = new[] { new InstanceCountClassSpecifier ("Building", "Element"), new InstanceCountClassSpecifier ("Building", "Room") };
    Print ("Instance counts:", manager.FindInstances (query));

    // Single throws unless exactly one room is named Kitchen.
    ECDbECDInstance found = (ECDbECDInstance)manager.FindInstances ("SELECT * FROM Building.Room WHERE Name = 'Kitchen'").Single ();
    found.RelatedSelectCriteria = new[] { new RelatedInstanceSelectCriteria (roomHasElement, RelatedInstanceDirection.Forward) };
    // SelectMany prints each relationship directly followed by its target.
    Print ("Relationships of the kitchen, each with its target:", found.GetRelationshipInstances ().SelectMany (relationship => new[] { relationship, relationship.Target }));
    Console.WriteLine ("Updated the schema to 1.1 with a Window class: {0}", manager.UpdateSchema (updated));
    }

using (ECDbRepositoryConnection connection = ECDbManager.CreateConnection (repository, new ConnectionInfo ()))
    {
    // Asks for 1.0 as LatestWriteCompatible. Under PerDbCache.Matches that accepts any 1.x whose
    // minor version is at least 0, so the updated 1.1 schema qualifies.
    IECSchema located = new ECDbManager (connection).LocateSchema ("Building", 1, 0, SchemaMatchType.LatestWriteCompatible);
    Console.WriteLine ("Opened the file again and located {0} {1}.{2}: {3}", located.Name, located.VersionMajor, located.VersionMinor, String.Join (", ", located.GetClasses ().Select (ecClass => ecClass.Name)));
    }
// Runs only after both using blocks have disposed their connections.
File.Delete (fileName);
