// Stand-in for the managed EC persistence library: change events and ECQuery, which writes itself
// as ECSql with a ? for each value. Only what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

using Bentley.EC.Persistence.Operations;
using Bentley.ECObjects.ECObjectsException;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;

namespace Bentley.EC.Persistence.Operations
    {
    public enum ChangeType { Insert }
    }

namespace Bentley.EC.Persistence
    {
    public class InstanceChangeEventContext
        {
        public List<KeyValuePair<ChangeType, IECInstance>> Changes { get; } = new List<KeyValuePair<ChangeType, IECInstance>> ();

        public void AddChange (ChangeType changeType, IECInstance instance) { Changes.Add (new KeyValuePair<ChangeType, IECInstance> (changeType, instance)); }
        }
    }

namespace Bentley.EC.Persistence.Query
    {
    public enum RelationalOperator { EQ }

    public enum RelatedInstanceDirection { Forward, Backward }

    public class SearchClass (IECClass ecClass, bool isPolymorphic)
        {
        public IECClass Class { get; } = ecClass;
        public bool IsPolymorphic { get; set; } = isPolymorphic;
        }

    public class SelectCriteria
        {
        public List<IECProperty> SelectedProperties { get; } = new List<IECProperty> ();
        public bool SelectDistinctValues { get; set; }
        public bool SelectAllProperties { get { return 0 == SelectedProperties.Count; } }
        }

    public abstract class WhereCriterion
        {
        /// <summary>
        /// This criterion as ECSql; the value of each ? is added to values.
        /// </summary>
        internal abstract string ToECSql (List<object> values);
        }

    public class WhereCriteria : WhereCriterion
        {
        private List<WhereCriterion> m_criteria = new List<WhereCriterion> ();

        public int Count { get { return m_criteria.Count; } }
        public WhereCriterion this[int index] { get { return m_criteria[index]; } }

        public void Add (WhereCriterion criterion) { m_criteria.Add (criterion); }

        internal override string ToECSql (List<object> values)
            {
            return "(" + String.Join (" AND ", m_criteria.Select (criterion => criterion.ToECSql (values))) + ")";
            }
        }

    public class PropertyExpression (RelationalOperator relationalOperator, IECProperty property, object value) : WhereCriterion
        {
        private static readonly string[] s_operators = { "=" };

        public IECProperty Property { get; } = property;

        internal override string ToECSql (List<object> values)
            {
            values.Add (value);
            return "[" + Property.Name + "] " + s_operators[(int)relationalOperator] + " ?";
            }
        }

    public class ECKeyExpression (params ECKey[] keys) : WhereCriterion
        {
        public IList<ECKey> ECKeySet { get; } = keys;

        internal override string ToECSql (List<object> values)
            {
            values.AddRange (ECKeySet.Select (key => key.InstanceId));
            return "ECInstanceId IN (" + String.Join (", ", ECKeySet.Select (key => "?")) + ")";
            }
        }

    public class RelatedInstanceSelectCriteria (IECRelationshipClass relationshipClass, RelatedInstanceDirection direction)
        {
        public IECRelationshipClass RelationshipClass { get; } = relationshipClass;
        public RelatedInstanceDirection Direction { get; } = direction;
        }

    public class ECQuery
        {
        public ECQuery (params IECClass[] searchClasses)
            {
            foreach (IECClass ecClass in searchClasses)
                AddSearchClass (ecClass);
            }

        public List<SearchClass> SearchClasses { get; } = new List<SearchClass> ();
        public SelectCriteria SelectClause { get; } = new SelectCriteria ();
        public WhereCriteria WhereClause { get; } = new WhereCriteria ();
        public Dictionary<string, object> ExtendedData { get; } = new Dictionary<string, object> ();
        /// <summary>
        /// The values of the ? of the last ToECSqlString, in order.
        /// </summary>
        public List<object> ParameterValues { get; } = new List<object> ();
        public IECClass[] Classes { get { return SearchClasses.Select (searchClass => searchClass.Class).ToArray (); } }

        public void AddSearchClass (IECClass ecClass) { SearchClasses.Add (new SearchClass (ecClass, true)); }

        /// <summary>
        /// The ECSql statement for one search class: its class id and instance id (unless distinct
        /// values are selected) and the selected properties that it has, or all of its properties.
        /// </summary>
        public string ToECSqlString (int searchClassIndex)
            {
            SearchClass searchClass = SearchClasses[searchClassIndex];
            IECClass ecClass = searchClass.Class;
            IEnumerable<IECProperty> properties = SelectClause.SelectAllProperties ? ecClass.Properties (true) : SelectClause.SelectedProperties.Where (property => null != ecClass[property.Name]);
            List<string> columns = properties.Select (property => "[" + property.Name + "]").ToList ();
            if (!SelectClause.SelectDistinctValues)
                columns.InsertRange (0, new[] { "GetECClassId() as ECClassId", "ECInstanceId" });

            ParameterValues.Clear ();
            string ecSql = String.Format ("SELECT {0}{1} FROM {2}[{3}].[{4}]", SelectClause.SelectDistinctValues ? "DISTINCT " : "", String.Join (", ", columns),
                searchClass.IsPolymorphic ? "" : "ONLY ", ecClass.Schema.Name, ecClass.Name);
            return (0 == WhereClause.Count) ? ecSql : ecSql + " WHERE " + WhereClause.ToECSql (ParameterValues);
            }
        }

    public static class Queries
        {
        /// <summary>
        /// Throws PropertyNotFound for a property expression whose property is in none of the classes.
        /// </summary>
        public static void ValidateWhereCriteria (IEnumerable<IECClass> classes, WhereCriteria whereCriteria)
            {
            for (int i = 0; i < whereCriteria.Count; i++)
                {
                PropertyExpression expression = whereCriteria[i] as PropertyExpression;
                if (null != expression && !ECClassHelper.Contains (classes, expression.Property))
                    throw new PropertyNotFound (expression.Property.Name);
                if (whereCriteria[i] is WhereCriteria nestedCriteria)
                    ValidateWhereCriteria (classes, nestedCriteria);
                }
            }
        }

    public static class ECClassHelper
        {
        public static bool Contains (IEnumerable<IECClass> classes, IECProperty property)
            {
            return classes.Any (ecClass => ecClass[property.Name] == property);
            }
        }
    }
