/*
 * Pairs an identifier with the IdentityType that tells how to read it.
 */
namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class IdentityTypeValuePair
    {
        public string ID { get; set; }
        public IdentityType Type { get; set; }
    }
}
