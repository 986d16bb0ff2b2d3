/*
 * Turns a group-policy preference item into a gpoPreference setting. ConvertPolicySetting
 * serializes the whole item to XML for rawXml and reads its ActualProperties, Attributes, Filters
 * and Order members. It hands the type-specific mapping to the subclass's ConvertPreference, then
 * fills the fields shared by every preference kind. Subclasses supply the subsection name, the XML
 * root tag and that mapping.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters
{
    internal abstract class PreferenceCommonConverterBase
        : GpoSettingConverterBase
    {
        protected readonly ILog _log;
        protected readonly IJsonSerializer _jsonSerializer;

        public abstract string SubsectionName { get; }

        protected abstract gpoPreference ConvertPreference(
            object input,
            IGpoSettingContext context,
            object actualProperties,
            object attributes);

        protected abstract string GetXmlTag(object value);

        public PreferenceCommonConverterBase(
            ILog log,
            IJsonSerializer jsonSerializer)
        {
            _log = log;
            _jsonSerializer = jsonSerializer;
        }

        public override gpoPolicySetting ConvertPolicySetting(
            object input,
            IGpoSettingContext context)
        {
            string xml = SerializeXmlToString(input);
            dynamic actualProperties = GetObject(input, "ActualProperties", (typeName) => null);
            dynamic attributes = GetObject(input, "Attributes");
            // Null-conditional access, so propertyAttributes is null when actualProperties is
            // null. Action and context are read from propertyAttributes, while state, description
            // and uid come from attributes.
            dynamic propertyAttributes = actualProperties?.Attributes;
            // The renamer only drops the substring, so a type name "PolicyMakerFilterOs" becomes
            // "FilterOs".
            dynamic filters = GetObject(input, "Filters",
                (typeName) => typeName.Replace("PolicyMakerFilter", "Filter"));
            int order = Get<int>(input, "Order");

            dynamic preference = ConvertPreference(input, context, actualProperties, attributes);
            _log.Debug(_jsonSerializer.Serialize<ExpandoObject>(propertyAttributes ?? attributes));
            // Only a "disabled" value of exactly 1 gives Disabled; any other value gives Enabled.
            preference.state = Get<int>(attributes, "disabled") != 1
                ? policyState.Enabled
                : policyState.Disabled;
            preference.action = ConvertPrefAction(propertyAttributes);
            preference.context = ConvertPrefContext(propertyAttributes);
            preference.order = order;
            // Filters are stored as JSON only when they form a non-empty sequence; otherwise the
            // field is null.
            preference.filters = filters is IEnumerable<object> filterList && filterList.Any() ? _jsonSerializer.Serialize(filters) : null;
            preference.options = ConvertPrefOptions(attributes, filters);
            // For example, Path "Computer/Preferences", SubsectionName "Files" and Name "a" give
            // "Computer/Preferences/Files/a".
            preference.path = $"{context.Path}/{SubsectionName}/{context.Name}";
            preference.commonDescription = Get<string>(attributes, "desc");
            preference.rawXml = xml;
            preference.uid = Get<string>(attributes, "uid");
            // Any scope other than Computer maps to "User".
            preference.scope = context.GPOScope == GPOScope.Computer ? "Machine" : "User";

            return preference;
        }

        public string SerializeXmlToString(object value)
        {
            // A single empty namespace stops the serializer from writing its default xsi and xsd
            // declarations on the root.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });

            // The root element takes the subclass's tag instead of the runtime type name.
            XmlSerializer xml = new XmlSerializer(value.GetType(), new XmlRootAttribute(GetXmlTag(value)));

            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = true
            };

            using (StringWriter strWriter = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(strWriter, settings))
                {
                    xml.Serialize(writer, value, ns);
                    return strWriter.ToString(); //Get your result string
                }
            }
        }
    }
}
