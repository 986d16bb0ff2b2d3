using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System.Dynamic;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Represents a converter for converting Group Policy regional option preferences.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="RegionalOptionsPreferenceConverter"/> class.
/// </remarks>
/// <param name="log"> The log instance to be injected. </param>
/// <param name="jsonSerializer"> The JSON serializer instance to be injected. </param>
internal class RegionalOptionsPreferenceConverter(
    ILog log,
    IJsonSerializer jsonSerializer) : PreferenceCommonConverterBase(log, jsonSerializer)
{
    /// <inheritdoc/>
    public override string SubsectionName => ResPath.PreferencesControlPanel;

    /// <inheritdoc/>
    protected override gpoPreference? ConvertPreference(object? input, IGpoSettingContext context, dynamic? actualProperties, dynamic? attributes)
    {
        // The nested Attributes object may be absent; the null-conditional keeps this dynamic
        // value null instead of throwing, so later reads fall back to the outer attributes.
        dynamic properties = actualProperties?.Attributes;

        // The name comes from the nested attributes when present, otherwise from the outer
        // attributes, while the stored JSON always reflects the outer attributes unchanged.
        gpoRegionalOptionsPreference result = new()
        {
            name = properties?.name ?? attributes.name,
            jsonValue = _jsonSerializer.Serialize<ExpandoObject>(attributes)
        };

        return result;
    }

    /// <inheritdoc/>
    protected override string GetXmlTag(object? value) => "RegionalOptions";
}
