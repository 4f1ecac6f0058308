/*
 * Turns an instance-count request held in an ECQuery's ExtendedData into one ECSql string, and
 * turns counted rows into result instances. IsInstanceCountQuery recognizes such a query.
 * ToInstanceCountECSqlString resolves each requested class against the ECDb's native schema and
 * writes one grouped SELECT for each class it finds, joined by UNION ALL. CreateInstanceCount
 * wraps one native class and its count in an instance of a class built once for the whole process.
 * The methods share only the key constant and that class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;

namespace Bentley.ECDbNET
    {
    /// <summary>
    /// An ECQuery whose ExtendedData["InstanceCount"] holds InstanceCountClassSpecifiers counts
    /// the instances of those classes: one InstanceCount instance for each class found.
    /// </summary>
    public static class InstanceCountHelper
        {
        public const string InstanceCountKey = "InstanceCount";
        private static readonly IECClass s_instanceCountClass = CreateInstanceCountClass ();

        private static IECClass CreateInstanceCountClass ()
            {
            ECClass instanceCountClass = new ECClass ("InstanceCount");
            instanceCountClass.AddProperty (new ECProperty ("ECSchemaName", PrimitiveType.String));
            instanceCountClass.AddProperty (new ECProperty ("ECClassName", PrimitiveType.String));
            instanceCountClass.AddProperty (new ECProperty ("Count", PrimitiveType.Integer));
            new ECSchema ("InstanceCount", 1, 0).AddClass (instanceCountClass);
            return instanceCountClass;
            }

        public static bool IsInstanceCountQuery (ECQuery query)
            {
            object specifiers;
            // A null query gives false rather than throwing. The stored value must be an
            // enumerable of specifiers: an array of them passes, while a single specifier or a
            // null value fails.
            return null != query && query.ExtendedData.TryGetValue (InstanceCountKey, out specifiers) && specifiers is IEnumerable<InstanceCountClassSpecifier>;
            }

        /// <summary>
        /// One ECSql statement that counts the instances of each specified class and its derived
        /// classes, grouped by ECClassId. Classes that the ECDb lacks are left out.
        /// </summary>
        public static unsafe string ToInstanceCountECSqlString (this ECQuery query, ECDb ecDb)
            {
            List<string> counts = new List<string> ();
            // This cast has IsInstanceCountQuery as its precondition: a missing key throws
            // KeyNotFoundException, and a value of another type throws InvalidCastException.
            foreach (InstanceCountClassSpecifier specifier in (IEnumerable<InstanceCountClassSpecifier>)query.ExtendedData[InstanceCountKey])
                {
                BelnoRex.ECN.ECSchema* nativeSchema;
                // A specifier whose schema or class the ECDb lacks is skipped silently. If every
                // specifier is skipped, the result is an empty string.
                if (ECDbManager.RetrieveNativeSchema (ecDb, &nativeSchema, specifier.SchemaName) && null != nativeSchema->GetClassP (specifier.ClassName))
                    counts.Add (String.Format (CultureInfo.InvariantCulture, "SELECT ECClassId, COUNT(*) AS Count FROM [{0}].[{1}] GROUP BY ECClassId", specifier.SchemaName, specifier.ClassName));
                }
            // With Building.Element and Building.Room both found, this gives "SELECT ECClassId,
            // COUNT(*) AS Count FROM [Building].[Element] GROUP BY ECClassId UNION ALL SELECT
            // ECClassId, COUNT(*) AS Count FROM [Building].[Room] GROUP BY ECClassId".
            return String.Join (" UNION ALL ", counts);
            }

        internal static unsafe IECInstance CreateInstanceCount (IECInstanceFactory factory, BelnoRex.ECN.ECClass* countedClass, object count)
            {
            IECInstance instance = factory.CreateInstance (s_instanceCountClass, 0);
            // The native names are copied into new managed strings, so the instance does not
            // depend on the native schema staying alive.
            instance["ECSchemaName"] = new string (countedClass->GetSchema ()->GetName ()->c_str ());
            instance["ECClassName"] = new string (countedClass->GetName ()->c_str ());
            // A count such as a long of 5 becomes the int 5. A null count gives 0, and a count
            // beyond the Int32 range throws OverflowException.
            instance["Count"] = Convert.ToInt32 (count, CultureInfo.InvariantCulture);
            return instance;
            }
        }
    }
