/*
 * A database-backed instance whose relationships load on first request. The enumerator sets Db; a
 * caller may set RelatedSelectCriteria. The first GetRelationshipInstances call creates the
 * collection and, when both are set, runs one ECSql query per criterion, adding a relationship for
 * each row with the instance at the far end fetched through ECDbManager. Loading happens once;
 * later changes to the criteria or Db do not reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.EC.Persistence.Query;

using BelnoRex;
using Log = Bentley.Logging.Log;

using ECClassPtr = System.IntPtr;
using ECSchemaPtr = System.IntPtr;

namespace Bentley.ECDbNET
    {
    [System.Reflection.DefaultMember("Item")]
    public partial class ECDbECDInstance : StandaloneECDInstance
        {
        private IList<RelatedInstanceSelectCriteria> m_selectRelatedCriteria;
        /// <summary>
        /// Null until the first GetRelationshipInstances call. After that it is non-null even if
        /// nothing was loaded, which keeps the query from running again.
        /// </summary>
        private IECRelationshipInstanceCollection m_relationshipCollection;
        private ECDb m_ecDb;
        #region IMemoryBasedECDInstance Members

        override public IECRelationshipInstanceCollection GetRelationshipInstances()
            {
            if (null == m_relationshipCollection)
                {
                // The collection must exist before SelectRelatedInstances runs, because that
                // method adds each relationship to it.
                m_relationshipCollection = new ECRelationshipInstanceCollection(this);
                SelectRelatedInstances();
                }

            return m_relationshipCollection;
            }
        #endregion

        virtual public IList<RelatedInstanceSelectCriteria> RelatedSelectCriteria
            {
            get { return m_selectRelatedCriteria; }
            set { m_selectRelatedCriteria = value; }
            }

        public ECDb Db
            {
            get { return m_ecDb; }
            internal set { m_ecDb = value; }
            }
        public ECDbECDInstance(IECClass ecClass)
            : base(ecClass)
            {
            }

        /// <summary>
        /// Loads the relationships of each RelatedSelectCriteria's class whose source (Forward) or
        /// target (Backward) this instance is, with the instance at the other end.
        /// </summary>
        private unsafe void SelectRelatedInstances()
            {
            if (null == m_selectRelatedCriteria || null == m_ecDb)
                return;

            ECDbManager manager = new ECDbManager(m_ecDb);
            foreach (RelatedInstanceSelectCriteria criteria in m_selectRelatedCriteria)
                {
                IECRelationshipClass relationshipClass = criteria.RelationshipClass;
                bool forward = RelatedInstanceDirection.Forward == criteria.Direction;
                // For schema S and class R, a Forward criterion gives "SELECT * FROM [S].[R] WHERE
                // SourceECInstanceId = ?", and a Backward one filters on TargetECInstanceId
                // instead.
                string ecSql = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM [{0}].[{1}] WHERE {2}ECInstanceId = ?", relationshipClass.Schema.Name, relationshipClass.Name, forward ? "Source" : "Target");
                BelnoRex.BeSQLite.ECSqlStatement* statement = ((BelnoRex.BeSQLite.Db*)m_ecDb.GetECDbP())->PrepareECSql(ecSql);
                // A statement that fails to prepare skips that criterion and moves on to the next
                // one.
                if (null == statement)
                    continue;

                // This instance's InstanceId must be decimal Int64 text. It is bound to the only
                // parameter.
                statement->BindValue(1, Int64.Parse(InstanceId, CultureInfo.InvariantCulture));
                while (statement->Step())
                    {
                    BelnoRex.ECN.StandaloneECInstance* nativeInstance = statement->GetInstance();
                    // The same row is read as a relationship so that its source and target ids are
                    // available.
                    BelnoRex.ECN.StandaloneECRelationshipInstance* nativeRelationship = (BelnoRex.ECN.StandaloneECRelationshipInstance*)nativeInstance;
                    ECRelationshipInstance relationship = new ECRelationshipInstance(relationshipClass);
                    ECDInstanceFactory.CopyNativeInstanceData(relationship, nativeInstance);

                    IECClass otherClass = forward ? relationshipClass.Target : relationshipClass.Source;
                    long otherId = forward ? nativeRelationship->GetTargetId() : nativeRelationship->GetSourceId();
                    ECQuery query = new ECQuery(otherClass);
                    query.WhereClause.Add(new ECKeyExpression(new ECKey(otherClass.Schema.Name, otherClass.Name, otherId.ToString(CultureInfo.InvariantCulture))));
                    // The far-end instance is fetched by key. FirstOrDefault yields null when no
                    // instance matches, and that null is stored as the relationship end.
                    IECInstance other = manager.FindInstances(query).FirstOrDefault();

                    relationship.Source = forward ? this : other;
                    relationship.Target = forward ? other : this;
                    m_relationshipCollection.Add(relationship);
                    }
                statement->Close();
                }
            }
        }
    }
