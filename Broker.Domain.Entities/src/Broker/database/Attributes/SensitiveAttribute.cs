/*
 * Attribute that marks any kind of member as sensitive. It is allowed once per target and is
 * inherited, and it can carry an optional encryption key and a predictable-key flag.
 */
using System;

namespace Broker.database.Attributes
{
    [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
    public class SensitiveAttribute : Attribute
    {
        public string EncryptionKey;
        public bool UsePredictableKey;

        public SensitiveAttribute(string encryptionKey = "", bool usePredictableKey = false)
        {
            EncryptionKey = encryptionKey;
            UsePredictableKey = usePredictableKey;
        }
    }
}
