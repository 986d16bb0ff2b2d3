/*
 * Holds a JSON key description as flat settable properties, every one a string except the integer
 * keySize; nothing here validates or converts the values.
 */
namespace Cyverex.PolicyManager.Common.Security
{
    public class JsonWebKey
    {
        public string alg { get; set; }
        public string d { get; set; }
        public string dp { get; set; }
        public string dq { get; set; }
        public string e { get; set; }
        public int keySize { get; set; }
        public string n { get; set; }
        public string kty { get; set; }
        public string kid { get; set; }

    }
}
