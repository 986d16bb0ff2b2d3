/*
 * Wraps a whole remote installation settings input object into a gpoRemoteInstallationSettings,
 * storing it as one JSON string from the injected serializer rather than mapping individual
 * fields.
 */
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    /// <summary>
    /// <b><see cref="gpoSetting.typedSetting" /></b> - <see cref="gpoRemoteInstallationSettings"/>;
    /// </summary>
    internal class RemoteInstallationSettingsConverter: GpoSettingConverterBase
    {
        public RemoteInstallationSettingsConverter(ILog log, IJsonSerializer jsonSerializer)
        {
            _log = log;
            _jsonSerializer = jsonSerializer;
        }

        protected readonly ILog _log;
        protected readonly IJsonSerializer _jsonSerializer;

        public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
        {
            // The input is serialized in full, and its name is taken from context.Name. The path
            // is context.Path, ResPath.WindowsSettings and context.Name joined with "/". With
            // context.Path "P" and Name "N" this gives "P/", the WindowsSettings value, "/N".
            var setting = new gpoRemoteInstallationSettings
            {
                jsonValue = _jsonSerializer.Serialize(input),
                name = context.Name,
                path = string.Join("/", context.Path, ResPath.WindowsSettings, context.Name)
            };

            return setting;
        }
    }
}
