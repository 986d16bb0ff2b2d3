using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Fills the tokens of an attribute rule: %ticket% and %initiator% (from the suspension's stored tag),
    /// %date% (today, yyyy-MM-dd), %datetime% (now, universal sortable) and %attributeName% for a value
    /// the object had before the update (read once by PreReadAttributes). Text outside tokens is kept.
    /// </summary>
    public class TokensProcessor
    {
        private static readonly Regex Token = new Regex(@"%([A-Za-z][A-Za-z0-9\-]*)%", RegexOptions.Compiled);

        private readonly DirectoryEntry _entry;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public TokensProcessor(DirectoryEntry entry)
        {
            _entry = entry;
        }

        public string TicketNumber { get; set; }

        public string StoredInitiator { get; set; }

        public static bool ContainsRule(string rule)
        {
            return !string.IsNullOrEmpty(rule) && Token.IsMatch(rule);
        }

        /// <summary>
        /// Reads the object's attributes the rules name, before any of them is changed.
        /// </summary>
        public void PreReadAttributes(List<UpdateAttrRule> rules)
        {
            foreach (var rule in rules)
            {
                if (string.IsNullOrEmpty(rule.Rule))
                {
                    continue;
                }

                foreach (Match match in Token.Matches(rule.Rule))
                {
                    string name = match.Groups[1].Value;
                    if (!_values.ContainsKey(name) && _entry.Properties.Contains(name))
                    {
                        _values[name] = Convert.ToString(_entry.Properties[name].Value, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        public string GenerateValue(string rule)
        {
            return Token.Replace(rule, match =>
            {
                string name = match.Groups[1].Value;
                switch (name.ToLowerInvariant())
                {
                    case "ticket":
                        return TicketNumber ?? string.Empty;
                    case "initiator":
                        return StoredInitiator ?? string.Empty;
                    case "date":
                        return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    case "datetime":
                        return DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
                    default:
                        return _values.TryGetValue(name, out var value) ? value : string.Empty;
                }
            });
        }
    }
}
