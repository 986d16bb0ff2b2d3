/*
 * Windows Update state from IWUService.GetStateAsync; either flag may be unset.
 */
namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    public class WUState
    {
        public bool? IsUpdateInProgress { get; set; }
        public bool? IsRebootRequired { get; set; }
    }
}
