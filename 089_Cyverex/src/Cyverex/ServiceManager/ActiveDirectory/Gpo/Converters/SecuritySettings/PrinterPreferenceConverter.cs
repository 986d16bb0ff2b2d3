/*
 * Turns one printer preference item into a gpoPrinterPreference model by reading named attributes
 * through the base class's Get, ConvertPrefYesNo and ConvertPrefSwitch helpers. It also maps the
 * runtime type of a printer setting object to an XML tag name. Both overrides take their inputs
 * from the caller and keep no state between calls.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Text.Json;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal class PrinterPreferenceConverter : PreferenceCommonConverterBase
    {
        public PrinterPreferenceConverter(log4net.ILog log, IJsonSerializer jsonSerializer)
            : base(log, jsonSerializer) { }
        public override string SubsectionName => ResPath.PreferencesControlPanel;

        protected override gpoPreference ConvertPreference(object input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
        {
            // The item's own settings come from actualProperties.Attributes, while the display
            // name comes from the separate attributes argument.
            var properties = actualProperties.Attributes;
            gpoPrinterPreference setting = new()
            {
                name = attributes.name,
                value = Get<string>(properties, "path"),
                port = Get<string>(properties, "port"),
                printerPath = Get<string>(properties, "path"),
                defaultPrinter = ConvertPrefYesNo(properties, "default"),
                deleteAllIPPrinterConnections = ConvertPrefYesNo(properties, "deleteAll"),
                unmapAllLocalPorts = ConvertPrefYesNo(properties, "deleteMaps"),
                lprByteCounting = ConvertPrefSwitch(properties, "doubleSpool"),
                skipLocal = ConvertPrefYesNo(properties, "skipLocal"),
                useDNS = ConvertPrefYesNo(properties, "useDNS"),
                useIPv6 = ConvertPrefYesNo(properties, "useIPv6"),
                ipAddress = Get<string>(properties, "ipAddress"),
                location = Get<string>(properties, "location"),
                localName = Get<string>(properties, "localName"),
                comment = Get<string>(properties, "comment"),
                lprQueue = Get<string>(properties, "lprQueue"),
                snmpCommunity = Get<string>(properties, "snmpCommunity"),
                protocol = Get<string>(properties, "protocol"),
                portNumber = Get<int?>(properties, "portNumber"),
                snmpEnabled = ConvertPrefYesNo(properties, "snmpEnabled"),
                snmpDeviceIndex = Get<int?>(properties, "snmpDevIndex"),
                reconnect = ConvertPrefYesNo(properties, "persistent")
            };
            return setting;
        }

        /// <summary>
        /// Three known type names are shortened by dropping "GPOSetting". For example,
        /// SharedPrinterGPOSetting gives "SharedPrinter". Any other type falls through and yields
        /// its full class name unchanged.
        /// </summary>
        protected override string GetXmlTag(object value) => value.GetType().Name switch
        {
            "LocalPrinterGPOSetting" => "LocalPrinter",
            "PortPrinterGPOSetting" => "PortPrinter",
            "SharedPrinterGPOSetting" => "SharedPrinter",
            _ => value.GetType().Name
        };
    }
}
