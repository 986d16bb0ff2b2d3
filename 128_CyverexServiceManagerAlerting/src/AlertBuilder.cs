/*
 * Builds alert objects from template strings, expanding subject, message, action and correlation
 * pattern through the supplied variables. For risk alerts it also turns evidence descriptors into
 * an alertEvidence bag, expanding each value with limits taken from the risk assessment settings.
 * Graph objects are converted to live soft links where the declared type allows it, and other
 * values fall back to formatted text unless they come from a single token with a declared type.
 * Display-name and form-position annotations are added beside each entry when their terms exist,
 * and truncated values add warnings to the returned result.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting
{
    public class AlertBuilder : IAlertBuilder
    {
        /// <summary>
        /// Matches a template that is only one brace token, optionally slash-separated and padded
        /// with whitespace: "{target}" and " {rule/owner/name} " match, "Host {name}" does not.
        /// </summary>
        private static Regex _singleTokenMatch = new Regex(@"^\s*{(?:\w+\/)*\w+}\s*$");
        /// <summary>
        /// Matches any character outside ASCII letters; these are removed when a name is derived
        /// from a display name.
        /// </summary>
        private static Regex _nonCharacterRegex = new Regex(@"[^a-zA-Z]");

        private readonly ILog _logger;

        private readonly string _displayNameAnnotation;

        private readonly string _propFormPositionAnnotation;

        private readonly IRiskAssessmentSettings _riskAssessmentSettings;

        public AlertBuilder(ILog logger,
                            ITermStore termStore,
                            IRiskAssessmentSettings riskAssessmentSettings)
        {
            _logger = logger;
            _riskAssessmentSettings = riskAssessmentSettings;
            // Annotation term names are resolved once. A missing term leaves the field null, and
            // the matching annotation is then skipped for every evidence entry.
            _displayNameAnnotation = termStore.FindTerm(ShortTerms.DisplayName)?.FullName;
            _propFormPositionAnnotation = termStore.FindTerm(ShortTerms.PropertiesFormPosition)?.FullName;
        }

        public async Task<RiskAlertResult> BuildRiskAlertAsync(severity severity,
                                                                string subject,
                                                                string message,
                                                                string action,
                                                                string correlationPattern = null,
                                                                IVariables variables = null,
                                                                IEnumerable<evidenceDescriptor> evidence = null)
        {
            var riskResult = new RiskAlertResult();

            riskResult.Alert = await this.BuildAlertAsync<riskAlert>(severity,
                                                                     subject,
                                                                     message,
                                                                     action,
                                                                     correlationPattern,
                                                                     variables);

            // Evidence is expanded only when at least one descriptor is given; otherwise the
            // result holds just the alert.
            if (evidence?.Any() == true)
            {
                await ExpandEvidenceAsync(riskResult, evidence, variables);
            }

            return riskResult;
        }

        public async Task<T> BuildAlertAsync<T>(severity severity,
                                                string subject,
                                                string message,
                                                string action,
                                                string correlationPattern = null,
                                                IVariables variables = null) where T : alert, new()
        {
            // Every alert starts as new, auto-hiding and dismissable. The four texts are expanded
            // one after another; with no variables they are kept unchanged, so a null correlation
            // pattern gives a null correlationId.
            var alert = new T
            {
                status = alertStatus.@new,
                subject = await ExpandAsTextAsync(subject, variables),
                severity = severity,
                message = await ExpandAsTextAsync(message, variables),
                action = await ExpandAsTextAsync(action, variables),
                autoHide = true,
                dismissable = true,
                correlationId = await ExpandAsTextAsync(correlationPattern, variables)
            };

            return alert;
        }

        private async Task ExpandEvidenceAsync(RiskAlertResult riskResult, IEnumerable<evidenceDescriptor> descriptors, IVariables variables)
        {
            if (descriptors?.Any() != true)
            {
                return;
            }

            var riskAssessmentSettings = await _riskAssessmentSettings.GetAsync();

            // Without stored settings the default limits apply. Otherwise the maximum object count
            // caps links and the maximum collection length caps collections.
            var varOpts = riskAssessmentSettings != null ? new VariableFormatOptions
            {
                MaxLinkCount = riskAssessmentSettings.evidenceMaxObjectCount,
                MaxCollectionLength = riskAssessmentSettings.evidenceMaxCollectionLength
            } : VariableFormatOptions.Default;

            var evidence = new alertEvidence();
            // Position counter for the form-position annotation.
            var order = 0;

            foreach (var descr in descriptors)
            {
                // Descriptors with a null value are skipped entirely and use no position: with
                // values [a, null, c], a gets 1 and c gets 2.
                if (descr.value == null)
                {
                    continue;
                }

                // This changes the caller's descriptor in place.
                FillMissingDescriptorProperties(descr);

                if (!string.IsNullOrEmpty(_displayNameAnnotation))
                {
                    // Annotations are stored under "name@annotation" keys beside the value itself.
                    evidence.Set($"{descr.name}@{_displayNameAnnotation}", descr.displayName);
                }

                if (!string.IsNullOrEmpty(_propFormPositionAnnotation))
                {
                    evidence.Set($"{descr.name}@{_propFormPositionAnnotation}", ++order);
                }

                var evidenceType = descr.type;
                var expFragment = await ExpandEvidenceValueAsync(descr.value, variables, varOpts);
                object rawValue = expFragment?.Raw;

                // A single graph object is replaced by its live soft link when no type is declared
                // or the soft-link type is declared. If the conversion yields null, the object and
                // the declared type stay as they are.
                if (rawValue is GraphObject graphItem && (string.IsNullOrEmpty(evidenceType) || evidenceType.Is("cyverex.graph.softLink")))
                {
                    var softItem = graphItem.ToLiveSoftLink();
                    if (softItem != null)
                    {
                        rawValue = softItem;
                        evidenceType = "cyverex.graph.softLink";
                    }
                }
                else
                {
                    var odataType = "Collection(cyverex.graph.softLink)";
                    // A collection of graph objects is converted element by element, dropping
                    // items that do not convert. The value and type are replaced only when at
                    // least one link remains.
                    if (rawValue.GetAsGraphCollection() is IEnumerable<GraphObject> rawCollection && (string.IsNullOrEmpty(evidenceType) || evidenceType.Is(odataType)))
                    {
                        var softColl = rawCollection.Select(a => a.ToLiveSoftLink()).Where(a => a != null);
                        if (softColl?.Any() == true)
                        {
                            rawValue = softColl.ToArray();
                            evidenceType = odataType;
                        }
                    }
                    else
                    {
                        // Other values keep their raw form and declared type only when the
                        // template is a single token, a type is declared and the raw value is not
                        // null. For example, "{count}" with a declared type stays raw, while "Seen
                        // {count} times" becomes formatted text with no type.
                        if (rawValue == null || string.IsNullOrEmpty(evidenceType) || !IsSingleToken(descr.value))
                        {
                            rawValue = expFragment?.Formatted;
                            evidenceType = null;
                        }
                    }
                }

                // When expansion cut the value short, a warning names the entry by its display
                // name, or by its name if it has none, together with the applied limit and the
                // full item count.
                if (expFragment.Truncated)
                {
                    var evidenceTitle = descr.displayName ?? descr.name;
                    string message = null;

                    // The link limit is reported when the item count exceeded it and the final
                    // value is still a graph object sequence; otherwise the collection length
                    // limit is reported.
                    if (varOpts.MaxLinkCount < expFragment.CollectionItemCount &&
                        rawValue is IEnumerable<GraphObject>)
                    {
                        message = Messages.Alerting_EvidenceCountLimited.SafeFormat(evidenceTitle, varOpts.MaxLinkCount, expFragment.CollectionItemCount);
                    }
                    else
                    {
                        message = Messages.Alerting_EvidenceCountLimited.SafeFormat(evidenceTitle, varOpts.MaxCollectionLength, expFragment.CollectionItemCount);
                    }

                    riskResult.Warnings.Add(new executionError
                    {
                        message = message
                    });
                }

                evidence.Set(descr.name, rawValue);

                // The OData type is written only when one survived the branches above.
                if (!string.IsNullOrEmpty(evidenceType))
                {
                    evidence.SetOdataType(descr.name, evidenceType);
                }
            }

            // The evidence replaces any evidence already on the alert, even when every descriptor
            // was skipped.
            riskResult.Alert.evidence = evidence;
        }

        private static bool IsSingleToken(string template)
        {
            return _singleTokenMatch.IsMatch(template);
        }

        /// <summary>
        /// Fills whichever of name and displayName is missing by deriving it from the other. For
        /// example, "Failed Logins 24h" loses its non-letters to become "FailedLoginsh" before
        /// Camelize. When both are empty or both are set, nothing changes.
        /// </summary>
        private static void FillMissingDescriptorProperties(evidenceDescriptor descr)
        {
            if (string.IsNullOrEmpty(descr.name) &&
                !string.IsNullOrEmpty(descr.displayName))
            {
                descr.name = _nonCharacterRegex.Replace(descr.displayName, "").Camelize();
            }
            else if (string.IsNullOrEmpty(descr.displayName) &&
                     !string.IsNullOrEmpty(descr.name))
            {
                descr.displayName = PropName.GetDisplayName(descr.name);
            }
        }

        private Task<VariableValues> ExpandEvidenceValueAsync(string text, IVariables variables, VariableFormatOptions options)
        {
            return variables.ExpandValuesAsync(text, options, null);
        }

        /// <summary>
        /// Without variables the text is returned as is; otherwise it is expanded through the
        /// variables with no extra options.
        /// </summary>
        private Task<string> ExpandAsTextAsync(string text, IVariables variables)
        {
            if (variables == null)
            {
                return Task.FromResult(text);
            }

            return variables.ExpandAsync(text, null, null);
        }
    }
}
