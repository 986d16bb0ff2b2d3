/*
 * Holds a set of policy-manager extensions and lazily builds, for each business rule, a map from
 * setting id to default value. The values are taken from the rule's query, action and output
 * variable values. GetRulesDefaultSettings triggers that build on first use. It then returns
 * either the rule's map or a fresh empty dictionary. A static accessor keeps one shared instance,
 * created from the first extension list it is given.
 */
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace Cyverex.Api.Core.Converters
{
    public class ModulesHelperInformation : IModulesHelperInformation
    {

        /// <summary>
        /// Stored as given and enumerated on every build attempt, so a null list simply yields no
        /// defaults.
        /// </summary>
        private IEnumerable<PmExtension> _pmExtensions;

        // Init default rule settings for all applicable rules (bizrules, output filters..) in this Map<Rule Id, Default Settings>
        Dictionary<Guid, Dictionary<string, string>> _mapRulesDefaultSettings = new Dictionary<Guid, Dictionary<string, string>>();


        public IEnumerable<PmExtension> GetExtensions() { return _pmExtensions; }


        /// <summary>
        /// For a known rule id this returns the cached dictionary itself, so changes a caller makes
        /// to it persist in later lookups. An unknown id gets a new empty dictionary each time.
        /// </summary>
        public Dictionary<string, string> GetRulesDefaultSettings(Guid ruleId)
        {
            EnsureGetRulesDefaultSettings();

            if (_mapRulesDefaultSettings.ContainsKey(ruleId))
            {
                return _mapRulesDefaultSettings[ruleId];
            }
            else
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// The build is skipped only when the map already has entries, so if no extension has
        /// business rules the loops run again on every call.
        /// </summary>
        private void EnsureGetRulesDefaultSettings()
        {
            // Init rules default settings only once
            if (_mapRulesDefaultSettings.Count > 0) return;

            if (_pmExtensions != null)
            {
                foreach (PmExtension ext in _pmExtensions)
                {
                    if ((ext as PmExtension).BusinessRules != null)
                    {
                        foreach (PSQueryPolicyRule rule in (ext as PmExtension).BusinessRules)
                        {
                            // A rule id seen in a later extension replaces the earlier rule's
                            // whole settings map.
                            _mapRulesDefaultSettings[rule.RuleId] = new Dictionary<string, string>();

                            if (rule.QueryVarVals != null && rule.QueryVarVals.Count > 0)
                            {
                                foreach (ExtSetVal val in rule.QueryVarVals)
                                {
                                    // Query values are written first, then action values, then
                                    // output values, so a shared id keeps the last one. For
                                    // example, id "x" with query value "1" and output value "2"
                                    // ends as "2".
                                    _mapRulesDefaultSettings[rule.RuleId][val.Id] = val.Val;
                                }

                            }

                            if (rule.ActionVarVals != null && rule.ActionVarVals.Count > 0)
                            {
                                foreach (ExtSetVal val in rule.ActionVarVals)
                                {
                                    _mapRulesDefaultSettings[rule.RuleId][val.Id] = val.Val;
                                }
                            }

                            if (rule.OutputVarVals != null && rule.OutputVarVals.Count > 0)
                            {
                                foreach (ExtSetVal val in rule.OutputVarVals)
                                {
                                    _mapRulesDefaultSettings[rule.RuleId][val.Id] = val.Val;
                                }
                            }
                        }
                    }
                }
            }
        }


        public ModulesHelperInformation(IEnumerable<PmExtension> lstExtensionInfo)
        {
            _pmExtensions = lstExtensionInfo;
        }

        /// <summary>
        /// Process-wide instance shared by every caller of GetModulesHelperInformation.
        /// </summary>
        private static ModulesHelperInformation _modulesHelperInformation;

        /// <summary>
        /// Creates the instance only when none exists. Later calls return it unchanged, whatever
        /// list they pass.
        /// </summary>
        public static ModulesHelperInformation GetModulesHelperInformation(IEnumerable<PmExtension> lstExtensions)
        {
            if (_modulesHelperInformation == null)
            {
                _modulesHelperInformation = new ModulesHelperInformation(lstExtensions);
            }

            return _modulesHelperInformation;
        }

    }
}
