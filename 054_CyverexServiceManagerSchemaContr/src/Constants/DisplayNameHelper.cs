/*
 * Turns identifier-style names into spaced display text. Beautify splits on underscores or
 * hyphens, breaks camel case and digit runs into words, lets UpdatePrefix rewrite a known leading
 * word sequence, and then restores the casing of known abbreviations. Pascalize is applied at
 * several of these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class DisplayNameHelper
    {
        /// <summary>
        /// Each word is compared with these entries ignoring case, and a match is replaced by the
        /// entry's own spelling, so a word ipsec or Ipsec becomes IPsec.
        /// </summary>
        public static readonly string[] Abbreviations =
        {
            "FSMO", "USN", "AD", "DC", "GC", "ID", "GUID", "DNS", "IPsec", "IP", "DS", "DSA", "SD", "SID", "OOF", "MAPI",
            "IMAP", "POP3", "POP", "IM", "DN", "OWA", "GAL", "DL", "UTC", "EWS", "ECP", "SMTP", "IIS", "SQL", "SCL", "UM",
            "DTMF", "ELC", "STS", "SKU", "MS", "IMEI", "OS", "R2", "Daltator", "GB", "KB", "TB", "(GB)", "(KB)", "(TB)",
            "DB", "RID", "SAM", "PKI", "PKIDPAPI", "RBAC"
        };

        /// <summary>
        /// Keys are word sequences matched, ignoring case, at the start of the name. The value
        /// replaces them, and an empty value just drops them: Ms Exch Server becomes MS Exchange
        /// Server.
        /// </summary>
        private static readonly Dictionary<string[], string> knownPrefixes = new Dictionary<string[], string>
        {
            { new[] { "MS", "EXCH" }, "MS Exchange" },
            { new[] { "MS", "RTCSIP" }, "MS Skype" },
            {
                new[] { "On", "Premises" }, "On-premises"
            },
            {
                new[] { "VA" }, string.Empty
            }
        };

        public static string Beautify(this string value, bool partToUpperCase = false)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            //display _ as space
            if (value.Contains('_'))
            {
                // Underscores take precedence: when a name has both '_' and '-', the hyphens are
                // not split.
                value = string.Concat(value.Split('_').Select(a => a.Pascalize()));
            }

            //display - as space
            else if (value.Contains('-'))
            {
                value = string.Concat(value.Split('-').Select(a => a.Pascalize()));
            }

            value = value.Pascalize();

            // Inserts a space before an uppercase letter that follows a lowercase one, before an
            // uppercase letter followed by a lowercase one, and before each digit run, so
            // lastLogonDC gives last Logon DC with the acronym kept together.
            value = Regex.Replace(value, @"((?<=[a-z])[A-Z]|[A-Z](?=[a-z])|\d+)", " $1").Trim();

            value = value.ToLowerInvariant().Pascalize();

            string[] parts = value.Split(" ");

            parts = UpdatePrefix(parts);

            value = string.Join(" ", parts.Select(p =>
            {
                string found = Abbreviations.FirstOrDefault(a => a.ToUpperInvariant() == p.ToUpperInvariant());
                string resultValue = string.IsNullOrWhiteSpace(found) ? p : found;

                if (partToUpperCase)
                {
                    resultValue = resultValue.Pascalize();
                }

                return resultValue;
            }));

            return value;
        }

        // Check whether the prefix is found exactly at the beginning of the parts array
        // We return the first one found maintaining knownPrefixes order
        private static string[] UpdatePrefix(string[] parts)
        {
            var newParts = parts;
            // The strict length check means a prefix never covers the whole name, so at least one
            // word remains after it is skipped for newParts[0].
            KeyValuePair<string[], string> prefix = knownPrefixes.Where(rule => rule.Key.Length < parts.Length &&
                rule.Key.SequenceEqual(
                    parts.Take(rule.Key.Length),
                    StringComparer.OrdinalIgnoreCase
                )
            ).FirstOrDefault();

            // FirstOrDefault returns a default KeyValuePair with a null Value, so this tests
            // whether any prefix matched.
            if (prefix.Value != null)
            {
                if (prefix.Value.Length == 0)
                {
                    newParts = parts.Skip(prefix.Key.Length).ToArray();
                    newParts[0] = newParts[0].Pascalize();
                }
                else
                {
                    newParts = parts.Skip(prefix.Key.Length).Prepend(prefix.Value).ToArray();
                }
            }

            return newParts;
        }
    }
}
