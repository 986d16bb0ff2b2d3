/*
 * Three lead operations; values are implicit, so Activate is 0 and CheckEmail is 2.
 */
namespace Cyverex.ServiceManager.Licensing.Models
{
    public enum LeadAction
    {
        Activate,
        Update,
        CheckEmail,
    }
}
