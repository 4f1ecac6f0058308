/*
 * Makes the shared factory logic produce ECDbECDInstance objects, which can later receive a Db and
 * load their relationships.
 */
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;

using BelnoRex.ECN;
using Bentley.Logging;


namespace Bentley.ECDbNET
    {
    public unsafe class ECDbECDInstanceFactory : ECDInstanceFactory
        {
        #region Public members
        override public IECInstance CreateInstance(IECClass classForInstance, int initialPropertyValueCount)
            {
            return new ECDbECDInstance (classForInstance);
            }
        #endregion
        }
    }
