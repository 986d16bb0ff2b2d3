/*
 * Migrates a stored condition object from old property names to new ones, and defines the XML
 * model that holds it. ConditionObjectMigrator.Migrate maps each ConditionItem's field through the
 * supplied property map and keeps operators, values, links and group ids. If any field has no
 * mapping, it throws instead of returning a partial result. The raw PsSetValue text is translated
 * separately by FilterMigrator. ConditionObjectHolder reads and writes the XML form, under a root
 * element whose name IsCondition also looks for.
 */
using Cyverex.PolicyManager.Common.SharedResources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class ConditionObjectMigrator
    {
        /// <summary>
        /// Keyed by old field name. Whether lookups ignore case depends on the comparer the caller
        /// built the dictionary with.
        /// </summary>
        private readonly Dictionary<string, FilterPropertyValue> propertyMap;

        public ConditionObjectMigrator(Dictionary<string, FilterPropertyValue> propertyMap)
        {
            this.propertyMap = propertyMap;
        }

        public ConditionObjectHolder Migrate(ConditionObjectHolder input)
        {
            if (input is null || input.ConditionItems is null)
            {
                return null;
            }

            var newObj = new ConditionObjectHolder { ConditionItems = new List<ConditionItem>() };
            var paramsNotMigrated = new List<string>();

            foreach (var item in input.ConditionItems)
            {
                // Field is preferred over FieldManualValue as the lookup key. Items with neither
                // are dropped silently rather than reported.
                var oldFieldName = item.Field ?? item.FieldManualValue;
                if (oldFieldName is null)
                {
                    continue;
                }

                // Unmapped names and names mapped to null are collected, not thrown at once, so
                // the exception below can list every one of them, joined with commas.
                if (!propertyMap.TryGetValue(oldFieldName, out var propertyValue) || propertyValue is null)
                {
                    paramsNotMigrated.Add(oldFieldName);
                    continue;
                }

                var newFilterValue = propertyValue.GetForConditionFilter();

                // FieldManualValue always gets the mapped value. Field gets it only when the old
                // item had a Field, so the manual-value path in ToResultRuleString still applies
                // to manual-only items.
                var newItem = new ConditionItem
                {
                    Id = item.Id,
                    GroupId = item.GroupId,
                    LinkWithNext = item.LinkWithNext,
                    Operator = item.Operator,
                    Value = item.Value,
                    Field = item.Field is null ? null : newFilterValue,
                    FieldManualValue = newFilterValue
                };
                newObj.ConditionItems.Add(newItem);
            }

            if (paramsNotMigrated.Count > 0)
            {
                var param = string.Join(",", paramsNotMigrated);
                throw new NotMigratedParamException(string.Format(Resource.Migration_Status_FilterPartial, param));
            }

            // PsSetValue is translated from the old text by FilterMigrator with the same map; it
            // is not rebuilt from the migrated items. A blank old value leaves it null.
            if (!string.IsNullOrWhiteSpace(input.PsSetValue))
            {
                var migrator = new FilterMigrator(propertyMap);
                newObj.PsSetValue = migrator.Migrate(input.PsSetValue);
            }

            return newObj;
        }
    }

    /// <summary>
    /// The root element name must stay the same as the text IsCondition searches for, or stored XML
    /// would no longer be recognised or deserialised.
    /// </summary>
    [XmlRoot("ConfitionObjectHolder")]
    public sealed class ConditionObjectHolder
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ConditionObjectHolder));

        [XmlElement]
        public string PsSetValue { get; set; }

        public List<ConditionItem> ConditionItems { get; set; }

        /// <summary>
        /// Matches the opening tag followed by a space, which covers tags carrying attributes, or
        /// the self-closing form, ignoring case. A null string gives false, because the lifted
        /// comparison with null is false.
        /// </summary>
        internal static bool IsCondition(string str)
        {
            return str?.IndexOf("<ConfitionObjectHolder ", StringComparison.OrdinalIgnoreCase) >= 0 || str?.IndexOf("<ConfitionObjectHolder/>", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static ConditionObjectHolder FromXml(string xml)
        {
            // The reader refuses documents that contain a DTD and has no XmlResolver, so no
            // external resources are loaded while parsing.
            using (var reader = new XmlTextReader(new StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                return Serializer.Deserialize(reader) as ConditionObjectHolder;
            }
        }

        public string ToXml()
        {
            var stringBuilder = new StringBuilder();
            // The declaration is written by hand and the writer's own is omitted, because an
            // XmlWriter over a StringBuilder would declare utf-16 instead of utf-8.
            stringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

            var settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true,
            };

            {
                // The extra braces limit the using declaration to this block. That disposes, and
                // so flushes, the writer before stringBuilder.ToString reads the text.
                using var writer = XmlWriter.Create(stringBuilder, settings);
                Serializer.Serialize(writer, this);
            }

            return stringBuilder.ToString();
        }
    }

    public class ConditionItem
    {
        [XmlAttribute]
        public string FieldManualValue { get; set; }
        [XmlAttribute]
        public Guid Id { get; set; }
        [XmlAttribute]
        public LinkType LinkWithNext { get; set; }
        [XmlAttribute]
        public string Field { get; set; }
        [XmlAttribute]
        public string Operator { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
        [XmlAttribute]
        public Guid GroupId { get; set; }
    }
}
