/*
 * Reinstall variant of installADFRDCSettings; its constructor runs last, so recoveryMethod ends as
 * repromoteAD, replacing promoteAD.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class reinstallADFRDCSettings : installADFRDCSettings
{
    public reinstallADFRDCSettings()
    {
        objectType = "cyverex.graph.reinstallADFRDCSettings";
        this.recoveryMethod = controllerRecoveryMethod.repromoteAD;
    }
}
