/*
 * Typed accessor that ECDbRepositoryConnection uses, through SetIn, to attach itself to a
 * RepositoryConnection.
 */
using Bentley.Collections;

namespace Bentley.ECDbNET
    {
    public class ECDbRepositoryConnectionAccessor : NamedValueAccessor<ECDbRepositoryConnectionAccessor, ECDbRepositoryConnection>
        {
        }
    }
