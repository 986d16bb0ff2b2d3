/*
 * Undefined is the first member, so it is the enum's default value.
 */
namespace Cyverex.ServiceManager.Provider.Contracts.Models
{
    public enum FilterOperator
    {
        Undefined,
        Equals,
		StartsWith,
		Contains,
        EndsWith,
        Unsupported,
    }    
}
