/*
 * Adds no members, so it inherits all properties and validation attributes unchanged.
 */
namespace Cyverex.ServiceManager.JsonScheme.UserControls.Alerts
{
    public class SystemAlerts : ChangeAlerts
    {

    }
}
