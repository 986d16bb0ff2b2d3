namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Simplifies registry operations.
/// </summary>
public interface IRegistryService
{
    /// <summary>
    /// Sets DSRM local admin network logon option.
    /// </summary>
    /// <param name="option">
    /// The option value.
    /// </param>
    void SetDsrmAdminLogon(int option);

    /// <summary>
    /// Changes local policy for AUOptions setting.
    /// </summary>
    /// <param name="option">
    /// The policy value.
    /// </param>
    void SetWindowAutoUpdateOption(int option);

    /// <summary>
    /// Gets loca machine policy.
    /// </summary>
    BitLockerPolicyOptions GetBitLockerOptions();
}
