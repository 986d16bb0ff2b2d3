/*
 * Holds one named value and prints it as Name: Value, with a null part shown as empty.
 */
namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class NameValuePair
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Name + ": " + Value;
        }
    }
}
