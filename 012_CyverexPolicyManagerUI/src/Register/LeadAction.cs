/*
 * Three exclusive actions, numbered 0 to 2, for a registration step.
 */
namespace Cyverex.PolicyManagerUI.Register
{
    public enum LeadAction
    {
        Activate = 0,
        Update = 1,
        CheckEmail = 2,
    }
}
