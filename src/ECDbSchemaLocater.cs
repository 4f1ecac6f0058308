/*
 * Plugs ECDb files into ECObjects' schema lookup through one shared locater. The locater is
 * registered with ECObjects the first time it is read. It answers only when the context object is
 * an ECDb, and gives that db's lookup to a new ECDbManager.
 */
using Bentley.ECObjects;
using Bentley.ECObjects.Schema;

/*__PUBLISH_SECTION_START__*/

namespace Bentley.ECDbNET
    {
    //+===============+===============+===============+===============+===============+======
    //  ECDbSchemaLocater
    //+---------------+---------------+---------------+---------------+---------------+------
    public class ECDbSchemaLocater : IECSchemaLocater
        {
        private static ECDbSchemaLocater s_singletonLocater;

        public static ECDbSchemaLocater Locater
            {
            get
                {
                // The first read creates and registers the instance; later reads return the same
                // object.
                if (null == s_singletonLocater)
                    {
                    s_singletonLocater = new ECDbSchemaLocater();
                    ECObjects.ECObjects.AddSchemaLocater (s_singletonLocater);
                    }

                return s_singletonLocater;
                }
            }

        #region IECSchemaLocator
        public virtual IECSchema LocateSchema (string schemaName, int versionMajor, int versionMinor, SchemaMatchType matchType, IECSchema parentSchema, object context)
            {
            // Any other context, including null, gets null.
            ECDb db = context as ECDb;
            if (null == db)
                return null;

            ECDbManager mgr = new ECDbManager (db);
            return mgr.LocateSchema (schemaName, versionMajor, versionMinor, matchType);
            }

        public virtual int GetPriority (object context)
            {
            // Priority is 997 for an ECDb context and -1 for anything else.
            int priority = -1;
            if (null != context as ECDb)
                priority = 997;

            return priority;
            }
        #endregion
        }

    }
