/*
 * Turns each trusted server group in the input into a dynamic property on a trusted server groups
 * node. The properties are named group1, group2 and so on in list order. Each one carries a
 * collection type annotation, a display-name annotation holding the group's name, and its servers
 * as an array of strings.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// NAP trusted server group converter.
/// </summary>
internal class NapTrustedServerGroupConverter : GpoSettingConverterBase
{
    /// <summary>
    /// The JSON serializer service.
    /// </summary>
    protected readonly IJsonSerializer _jsonSerializer;

    /// <summary>
    /// Initializes a new instance of the
    /// <see cref="NapTrustedServerGroupConverter"/> class.
    /// </summary>
    /// <param name="jsonSerializer">
    /// The <see cref="IJsonSerializer"/> service.
    /// </param>
    public NapTrustedServerGroupConverter(
        IJsonSerializer jsonSerializer)
    {
        _jsonSerializer = jsonSerializer;
    }

    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        var groupTypes = Get<IEnumerable<object>>(
            input, "TrustedServerGroupType");

        var result = new gpoTrustedServerGroupSettings()
        {
            name = "Trusted Server Groups",
            path = string.Join("/", context.Path, ResPath.NapClientPolicies)
        };

        // Numbering starts at 1, and the post-increment in the key advances it once per group.
        var i = 1;
        foreach (var groupType in groupTypes)
        {
            var key = $"group{i++}";
            var name =
                Get<string>(groupType, "GroupName");
            var servers =
                Get<IEnumerable<object>>(groupType, "TrustedServer");
            result.Set(key + "@odata.type", "#Collection(String)", false);
            result.Set(key + "@cyverex.schema.displayName", name, false);
            // Each server becomes "Order #{Order}: {Url}"; for example, Order 1 and Url srv1 give
            // "Order #1: srv1". Servers keep their input order and are not sorted by Order.
            result.Set(key, servers.Select(a =>
                $"Order #{Get<string>(a, "Order")}: {Get<string>(a, "Url")}"
                ).ToArray(), false);
        }

        return result;
    }
}
