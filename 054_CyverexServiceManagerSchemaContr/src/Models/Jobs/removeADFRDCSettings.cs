/*
 * Forest recovery settings for removing a controller; the constructor sets recoveryMethod to
 * removeDC.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class removeADFRDCSettings : forestRecoveryDCSettings
{
    public removeADFRDCSettings()
    {
        objectType = "cyverex.graph.removeADFRDCSettings";
        this.recoveryMethod = controllerRecoveryMethod.removeDC;
    }
}
