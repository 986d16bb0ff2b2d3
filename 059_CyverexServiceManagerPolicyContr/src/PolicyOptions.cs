/*
 * Options holding the PolicyDefinition entries for built-in policies.
 */
namespace Cyverex.ServiceManager.Policy.Contracts
{
    public class PolicyOptions
    {
        public PolicyDefinition[] BuiltinPolicies { get; set; }
    }
}
