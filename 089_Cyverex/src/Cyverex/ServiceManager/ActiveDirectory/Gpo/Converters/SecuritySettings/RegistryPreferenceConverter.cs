using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Represents a converter for converting Group Policy registry preferences.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="RegistryPreferenceConverter"/> class.
/// </remarks>
/// <param name="log"> The log instance to be injected. </param>
/// <param name="jsonSerializer"> The JSON serializer instance to be injected. </param>
internal class RegistryPreferenceConverter(
    ILog log,
    IJsonSerializer jsonSerializer) : PreferenceCommonConverterBase(log, jsonSerializer)
{
    /// <inheritdoc/>
    public override string SubsectionName => ResPath.PreferencesWindowsSettings;

    /// <inheritdoc/>
    protected override gpoPreference? ConvertPreference(object? input, IGpoSettingContext context, dynamic? actualProperties, dynamic? attributes)
    {
        dynamic properties = actualProperties?.Attributes;
        // Missing parts join as empty strings, so trailing separators are trimmed; for example
        // hive HKLM, key Software\X and no name give "HKLM\Software\X" rather than
        // "HKLM\Software\X\".
        string keyPath = string.Join("\\", properties?.hive, properties?.key, properties?.name).TrimEnd('\\');

        // The value is formatted through interpolation so any type, including null, becomes a
        // string; a null value yields an empty string.
        gpoRegistryPreference result = new()
        {
            name = keyPath,
            hive = properties?.hive,
            key = properties?.key,
            valueName = properties?.name,
            value = $"{properties?.value}",
            type = properties?.type,
            collection = context.ParentObject as string[]
        };

        return result;
    }

    /// <inheritdoc/>
    protected override string GetXmlTag(object? value) => "Registry";
}
