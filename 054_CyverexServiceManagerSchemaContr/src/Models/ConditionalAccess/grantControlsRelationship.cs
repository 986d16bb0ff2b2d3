/*
 * Declares how grant controls combine: all required, any one required, or undefined (0).
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess
{
    public enum grantControlsRelationship
    {
        undefined = 0,
        requireAllControls = 1,
        requireOneOfControls = 2
    }
}
