/*
 * Masks sensitive text in extension settings, rule settings and dynamic-group output. Each
 * Anonymize*Settings/Output method first checks the setting id and value for cases to leave alone
 * (Skip) or to overwrite with a single X (Replace). Any other value goes to AnonymizeIt, which
 * swaps emails, URLs, file paths, distinguished names and FQDNs for placeholder tokens.
 * EnsureBuildListToExclude fills a static, process-wide set of setting ids that extensions flag
 * IsAnonymized. It must run before AnonymizeExtensionSettings, or that set matches nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Cyverex.Api.Core.Contracts.Converters;

namespace Cyverex.Api.Core.Contracts.Misc.AnonymizeData
{
    public static class AnonymizeHelper
    {
        private static string[] AnonymizePropertyTokens = { "<Credentials" };
        /// <summary>
        /// Case-insensitive set of setting ids shared by every caller; only
        /// EnsureBuildListToExclude fills it and only AnonymizeExtensionSettings reads it.
        /// </summary>
        private static HashSet<string> AnonymizeExtensionsPropertiesList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void EnsureBuildListToExclude(IModulesHelperInformation modulesInfromation)
        {
            if (modulesInfromation != null && modulesInfromation.GetExtensions() != null)
            {
                // The set is built once. When it holds any id, later calls return without
                // rescanning, even with different module information. If no extension flags a
                // setting, the set stays empty and the next call scans again.
                if (AnonymizeExtensionsPropertiesList.Count == 0)
                {
                    foreach (var moduleExtension in modulesInfromation.GetExtensions())
                    {
                        if (moduleExtension.Settings != null && moduleExtension.Settings.Count > 0)
                        {
                            foreach (var setting in moduleExtension.Settings)
                            {
                                if (setting.IsAnonymized)
                                {
                                    AnonymizeExtensionsPropertiesList.Add(setting.Id);
                                }
                            }
                        }
                    }
                }
            }
        }

        public const string AnonymizeSymbol = "X";
        public const string EmailsRegExp = @"[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\-\w]+\.)+[a-zA-Z]{2,4})|(([0-9]{1,3}\.){3}[0-9]{1,3}))";
        public const string UrlsRegExp = @"\w+:\/\/[ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789\-._~:/?#\[\]@!$&()*+,;=]*(?=\s|)";
        public const string FilePathExp = @"(?:[a-zA-Z]\:|\\\\\\\\[\w\. -_]*\\\\[\w. -_$]*)?\\\\(?:[\w. -_]*\\\\)*\w([\w. -_])*";
        public const string DNPathExp = @"(([a-zA-Z]+[a-zA-Z]?=(\w|\.| |\\|-|{|})*),)+(([a-zA-Z]+[a-zA-Z]?=(\w|{|-|})+)|)+";
        public const string FQDNExp = @"(([A-Za-z]{1}[A-Za-z0-9\-_]+)\.)+([A-Za-z0-9\-_]+)";
        public const string FQDNSingleExp = @"([A-Z0-9\-_]{6,255})";

        public static string AnonymizeIt(string strInVal, string setId)
        {
            string correctVal = strInVal;

            // Null, empty or whitespace-only input comes back as given, with no regex work.
            if (string.IsNullOrWhiteSpace(strInVal))
            {
                return strInVal;
            }
            try
            {
                if (Regex.IsMatch(correctVal, EmailsRegExp))
                {
                    correctVal = Regex.Replace(correctVal, EmailsRegExp, "{EMAIL}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                }

                if (Regex.IsMatch(correctVal, UrlsRegExp))
                {
                    correctVal = Regex.Replace(correctVal, UrlsRegExp, "{URL}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                }

                if (Regex.IsMatch(correctVal, FilePathExp))
                {
                    correctVal = Regex.Replace(correctVal, FilePathExp, "{FILE}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                }

                if (Regex.IsMatch(correctVal, DNPathExp))
                {
                    correctVal = Regex.Replace(correctVal, DNPathExp, "{DN}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                }

                // An empty or whitespace setId also skips the FQDN step, so hostnames are masked
                // only when a setting id is supplied.
                if (!string.IsNullOrWhiteSpace(setId)             //to prevent anonymization of queries, such as *.dynamicgroups?$filter=startswith(name,'aa').
                    && setId.IndexOf("Filter", StringComparison.OrdinalIgnoreCase) == -1
                    && Regex.IsMatch(correctVal, FQDNExp))
                {
                    correctVal = Regex.Replace(correctVal, FQDNExp, "{FQDN}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                }
            }
            catch (Exception)
            {
                // Any exception from the regex calls discards the partly replaced text and yields
                // this marker instead.
                return "[Exception]";
            }

            return correctVal;
        }

        public static AnonymizeAction AnonymizeExtensionSettings(string setId, ref string setVal)
        {
            // Credential ids are matched case-sensitively and returned untouched with Skip before
            // the exclusion set or value checks run.
            if (!string.IsNullOrWhiteSpace(setId) && setId.IndexOf("Credential") != -1)
            {
                return AnonymizeAction.Skip;
            }

            // Matches ids flagged IsAnonymized by extensions, ignoring case; the set is empty
            // unless EnsureBuildListToExclude has found some.
            if (AnonymizeExtensionsPropertiesList.Contains(setId))
            {
                setVal = AnonymizeSymbol;
                return AnonymizeAction.Replace;
            }

            // A value holding a <Credentials element is masked whole, whatever its id.
            if (setVal.IndexOf("<Credentials") != -1)
            {
                setVal = AnonymizeSymbol;
                return AnonymizeAction.Replace;
            }

            // None is returned even when AnonymizeIt has rewritten setVal, so callers must read
            // the updated value, not the action, to see the change.
            setVal = AnonymizeIt(setVal, setId);

            return AnonymizeAction.None;
        }

        public static AnonymizeAction AnonymizeRuleSettings(Guid ruleId, string setId, ref string setVal)
        {
            if ((!string.IsNullOrWhiteSpace(setId) && setId.IndexOf("Credential") != -1)
                || (!string.IsNullOrWhiteSpace(setId) && setId.IndexOf("Password") != -1))
            {
                return AnonymizeAction.Skip;
            }

            if (!string.IsNullOrWhiteSpace(setId) && setId.IndexOf("AdminUnitId") != -1)
            {
                setVal = AnonymizeSymbol;
                return AnonymizeAction.Replace;
            }

            setVal = AnonymizeIt(setVal, setId);

            return AnonymizeAction.None;
        }

        public static AnonymizeAction AnonymizeDGOutput(string setId, ref string setVal)
        {
            // Empty values and the literal $Null or ($Null) markers, in any case, are skipped. So
            // are Credential or Password ids and exactly FormCSSFile, so AnonymizeIt never sees
            // them.
            if (string.IsNullOrWhiteSpace(setVal)
                || string.Compare(setVal, "$Null", StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(setVal, "($Null)", StringComparison.OrdinalIgnoreCase) == 0
                || (!string.IsNullOrWhiteSpace(setId) && setId.IndexOf("Credential") != -1)
                || (!string.IsNullOrWhiteSpace(setId) && setId.IndexOf("Password") != -1)
                || setId == "FormCSSFile")
            {
                return AnonymizeAction.Skip;
            }

            // The check is a case-sensitive substring test, so any id containing ADAdminUnit is
            // masked whole.
            if (!string.IsNullOrWhiteSpace(setId) && setId.IndexOf("ADAdminUnit") != -1)
            {
                setVal = AnonymizeSymbol;
                return AnonymizeAction.Replace;
            }

            setVal = AnonymizeIt(setVal, setId);

            return AnonymizeAction.None;
        }
    }

    public enum AnonymizeAction
    {
        /// <summary>
        /// The value went through AnonymizeIt and may have changed.
        /// </summary>
        None,
        /// <summary>
        /// The value is left exactly as passed in.
        /// </summary>
        Skip,
        /// <summary>
        /// The value was overwritten with AnonymizeSymbol.
        /// </summary>
        Replace
    }
}
