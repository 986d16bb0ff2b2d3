/*
 * Holds one detail pair and formats it as Key: Value; a null part prints as empty text.
 */
using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public class KeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Key + ": " + Value;
        }
    }
}
