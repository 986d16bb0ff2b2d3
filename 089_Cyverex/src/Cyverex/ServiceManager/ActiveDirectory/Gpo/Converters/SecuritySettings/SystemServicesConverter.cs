/*
 * Converts a system service entry into a service setting that carries its startup mode and SDDL.
 * The setting is named by the display name of a matching service on the machine running this code.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class SystemServicesConverter : 
    GpoSettingConverterBase
{
    /// <summary>
    /// Enumerates local services on every call and matches the name case-insensitively; when
    /// nothing matches, the service name itself is returned.
    /// </summary>
    private string GetServiceDisplayName(string serviceName)
    {
        return System.ServiceProcess.ServiceController.GetServices()
            .FirstOrDefault(a => 
                a.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            ?.DisplayName ?? serviceName;
    }

    public override gpoPolicySetting ConvertPolicySetting(
        dynamic input,
        IGpoSettingContext context)
    {
        // SDDL is bound at run time, so a missing descriptor throws at the member access below.
        dynamic sd = GetObject(input, "SecurityDescriptor");

        string serviceName = Get<string>(input, "Name");
        string displayName = GetServiceDisplayName(serviceName);

        return new gpoSystemService()
        {
            name = displayName,
            serviceName = serviceName,
            startupMode = Get<serviceStartupMode>(input, "StartupMode"),
            SDDL = sd.SDDL,
        }
        .With(x =>
        {
            x.path = string.Join('/', 
                context.Path, ResPath.SystemServices);
        });
    }

}
