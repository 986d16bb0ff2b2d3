/*
 * Reads replication metadata given as XML-like text by finding tag pairs with plain string
 * searches rather than an XML parser, and fills either a link value record or an attribute record.
 * Both public methods trim the input, return a record with empty name on empty input, and then
 * call the private ParseAttrMetadata to fill the shared fields. Missing or unparsable fields fall
 * back to null, zero, Guid.Empty or DateTime.MinValue. Exceptions are logged through the injected
 * logger, and the partly filled record is still returned.
 */
using log4net;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using System;
using System.Globalization;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    public sealed class ReplMetadata : IReplMetadata
    {
        private readonly ILog logger;

        public ReplMetadata(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Besides the shared attribute fields, it sets value from pszObjectDn and derives the
        /// deleted flag. A null input throws inside TrimMetadata; the catch logs it and the empty
        /// record is returned.
        /// </summary>
        public linkAttributeMetadata ParseValueMetadata(string metadataXml)
        {
            var result = new linkAttributeMetadata()
            {
                name = string.Empty,
                value = string.Empty,
            };

            try
            {
                metadataXml = TrimMetadata(metadataXml);
                if (string.IsNullOrEmpty(metadataXml))
                {
                    return result;
                }

                ParseAttrMetadata(metadataXml, result);
                result.value = GetValue(metadataXml, "pszObjectDn");
                DateTime deleted = GetDateTimeValue(metadataXml, "ftimeDeleted");
                // A value that is not deleted carries a zero time (1601-01-01, the FILETIME
                // epoch); the flag is also false when ftimeDeleted is missing or unparsable,
                // because both yield DateTime.MinValue.
                result.deleted = deleted > DateTime.FromFileTimeUtc(0);
            }
            catch (Exception ex)
            {
                // metadataXml holds the trimmed text here unless the trim itself failed.
                logger.Error("Failed to parse links repl metadata: " + metadataXml, ex);
            }

            return result;
        }

        public attributeMetadata ParseAttrMetadata(string metadataXml)
        {
            var result = new attributeMetadata()
            {
                name = string.Empty,
            };

            try
            {
                metadataXml = TrimMetadata(metadataXml);
                if (string.IsNullOrEmpty(metadataXml))
                {
                    return result;
                }

                ParseAttrMetadata(metadataXml, result);

            }
            catch (Exception ex)
            {
                logger.Error("Failed to parse repl metadata: " + metadataXml, ex);
            }

            return result;
        }

        /// <summary>
        /// Has its own catch, so a failure here leaves later fields unset but does not stop
        /// ParseValueMetadata from reading the value and deleted time.
        /// </summary>
        private void ParseAttrMetadata(string metadataXml, attributeMetadata result)
        {
            try
            {
                result.version = (int)GetLongValue(metadataXml, "dwVersion");
                result.name = AdSchemaExtensions.EscapeLdapName(GetValue(metadataXml, "pszAttributeName"));
                result.originatingSourceId = GetGuidValue(metadataXml, "uuidLastOriginatingDsaInvocationID");
                result.originatingUsn = GetLongValue(metadataXml, "usnOriginatingChange");
                result.localUsn = GetLongValue(metadataXml, "usnLocalChange");
                result.lastChangeTime = GetDateTimeValue(metadataXml, "ftimeLastOriginatingChange");

                string originatingSource = GetValue(metadataXml, "pszLastOriginatingDsaDN");
                if (!string.IsNullOrEmpty(originatingSource))
                {
                    // The prefix "CN=NTDS Settings,CN=" is 20 characters, so the server name
                    // starts at index 20. For example, "CN=NTDS Settings,CN=DC01,CN=Servers,..."
                    // finds ",CN" at 24, and Substring(20, 4) gives "DC01".
                    if (originatingSource.StartsWith("CN=NTDS Settings,CN=", StringComparison.OrdinalIgnoreCase))
                    {
                        int index = originatingSource.IndexOf(",CN", 20, StringComparison.OrdinalIgnoreCase);
                        if (index != -1)
                        {
                            result.originatingSource = originatingSource.Substring(20, index - 20);
                        }
                    }

                    // Keeps the full DN when the prefix is absent or no further ",CN" follows it.
                    result.originatingSource ??= originatingSource;
                }
                else
                {
                    // With no DN, the invocation GUID string is used instead; it is all zeros if
                    // that GUID was also missing.
                    result.originatingSource = result.originatingSourceId.ToString();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to parse repl metadata: " + metadataXml, ex);
            }
        }

        /// <summary>
        /// Matches tag names case-insensitively and uses the first opening tag. It returns the raw
        /// inner text, not trimmed or unescaped, so "&lt;dwVersion&gt;3&lt;/dwVersion&gt;" yields
        /// "3". Returns null if either tag is missing.
        /// </summary>
        private static string GetValue(string metadataXml, string valueName)
        {
            string nameStart = "<" + valueName + ">";
            string nameEnd = "</" + valueName + ">";
            int index = metadataXml.IndexOf(nameStart, StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return null;
            }

            // The search for the closing tag starts at the opening tag, so an earlier stray
            // closing tag is skipped.
            int end = metadataXml.IndexOf(nameEnd, index, StringComparison.OrdinalIgnoreCase);
            if (end == -1)
            {
                return null;
            }

            return metadataXml.Substring(index + nameStart.Length, end - index - nameStart.Length);
        }

        private static Guid GetGuidValue(string metadataXml, string valueName)
        {
            string value = GetValue(metadataXml, valueName);

            if (!string.IsNullOrEmpty(value) && Guid.TryParse(value, out Guid guid))
            {
                return guid;
            }

            return Guid.Empty;
        }

        private static long GetLongValue(string metadataXml, string valueName)
        {
            string value = GetValue(metadataXml, valueName);

            if (!string.IsNullOrEmpty(value) && long.TryParse(value, out long l))
            {
                return l;
            }

            return 0;
        }

        private static DateTime GetDateTimeValue(string metadataXml, string valueName)
        {
            string value = GetValue(metadataXml, valueName);

            // A null provider means the current culture's date formats apply; the parsed time is
            // converted to UTC.
            if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, null, DateTimeStyles.AdjustToUniversal, out DateTime d))
            {
                return d;
            }

            return DateTime.MinValue;
        }

        private static string TrimMetadata(string metadataXml)
        {
            // Only NUL, CR and LF are stripped from both ends; spaces and tabs stay.
            return metadataXml.Trim(new[] { '\0', '\r', '\n' });
        }
    }
}
