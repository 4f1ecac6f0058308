using System;
using System.Collections.Generic;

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
        private IECRelationshipInstanceCollection m_relationshipCollection;
        private ECDb m_ecDb;
        #region IMemoryBasedECDInstance Members

        /// <summary>
        /// Relationships are loaded lazily on the first call only. The collection is assigned
        /// before SelectRelatedInstances runs, so a re-entrant call during selection gets the
        /// partly filled collection instead of starting another load.
        /// </summary>
        override public IECRelationshipInstanceCollection GetRelationshipInstances()
            {
            if (null == m_relationshipCollection)
                {
                m_relationshipCollection = new ECRelationshipInstanceCollection(this);
                SelectRelatedInstances();
                }

            return m_relationshipCollection;
            }
        #endregion

        /// <summary>
        /// Criteria applied when related instances are first selected. Setting them after
        /// GetRelationshipInstances has run has no effect on the cached collection.
        /// </summary>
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
        }
    }
