/*
 * Converts one QoS policy object into a QoS policy node. Its name, version, DSCP value, throttle
 * rate, application, resource, protocol, addresses and ports are copied as strings, and the node
 * is placed under the same EQoS path as the advanced settings.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// The QoS policy converter.
/// </summary>
internal class QoSPolicyConverter : GpoSettingConverterBase
{
    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        // Both null and false map to No; only true gives Yes.
        var urlRec =
            Get<bool?>(input, "ResourceRecursive");

        // The application is read from the member "applicationName", with a lower-case first
        // letter, as it stands.
        var result = new gpoQoSPolicy()
        {
            name =
                Get<string>(input, "PolicyName"),
            policyVersion =
                Get<string>(input, "PolicyVersion"),
            DSCPValue =
                Get<string>(input, "DSCPValue"),
            throttleRate =
                Get<string>(input, "ThrottleRate"),
            applicationName =
                Get<string>(input, "applicationName"),
            resource =
                Get<string>(input, "Resource"),
            urlRecursion =
                (urlRec.HasValue && urlRec.Value) ?
                    qosYesNo.Yes : qosYesNo.No,
            protocol =
                Get<string>(input, "Protocol"),
            localIPAndPrefix =
                Get<string>(input, "LocalIPAndPrefix"),
            remoteIPAndPrefix =
                Get<string>(input, "RemoteIPAndPrefix"),
            localPort =
                Get<string>(input, "LocalPort"),
            remotePort =
                Get<string>(input, "RemotePort"),
            path = string.Join("/", context.Path,
                ResPath.EQoS),
        };

        return result;
    }
}
