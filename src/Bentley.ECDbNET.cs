using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects;
using Bentley.ECSystem.Repository;
using System.Security;
using Bentley.EC.Persistence.Query;
using Bentley.ECSystem;

/*__PUBLISH_SECTION_START__*/

namespace Bentley.ECDbNET
{
    public enum CompressedDb
        {
        None = 0,
        Zlib = 1,
        };

    /// <summary>
    /// Common return values for Bentley methods.
    /// </summary>
    public enum BentleyStatus
        {
        Success         = 0,
        /// <summary>
        /// Error is 0x8000, i.e. 32768, not a negative value, so callers should compare against
        /// Success rather than test the sign.
        /// </summary>
        Error           = 0x8000,
        };

    /// <summary>
    /// Called with each instance that a query finds, before it is returned to the caller.
    /// </summary>
    public delegate void PreprocessInstance (IECInstance instance);
}
