/*
 * Resolves the effective attribute policy for one admin unit, result view and rule, and reads
 * Active Directory credentials and managed-domain settings from stored extension settings.
 * GetResultAttributePolicy first filters all attribute policy definitions into a tree keyed by
 * admin unit, result view and rule. Each definition is normalized through FixPVFormatsAndEtc, and
 * repeats at the same key are combined with MergePolicyInfo. It then walks that tree from general
 * to specific entries and folds each property's details into one dictionary with MergePropPolicy,
 * so later, more specific levels override earlier ones. The AD helpers load the "PM.Ext.AD"
 * settings group through DbManager and turn embedded credential XML into PSCredential objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManager.Common.Policies;
using Cyverex.PolicyManager.Common.Domains;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        /// <summary>
        /// Returns a dictionary from property ID to its effective details for the given rule,
        /// result view and admin unit. A blank ID means none was requested, so that level matches
        /// only entries marked as applying to all. Any exception inside the try is traced, and the
        /// dictionary built so far is returned, so a caller may get a partial or empty result
        /// instead of an exception from that part.
        /// </summary>
        public static Dictionary<string, AttributePolicyDetails> GetResultAttributePolicy(AttributePolicyHolder policyHolder, string ruleId, string resviewId, string adminUnit)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetResultAttributePolicy>>");
            // Guid.Parse throws on a malformed ID. These two parses run before the try, so that
            // exception reaches the caller.
            Guid curResviewId = Guid.Empty;
            if (!string.IsNullOrWhiteSpace(resviewId))
                curResviewId = Guid.Parse(resviewId);
            Guid curRuleId = Guid.Empty;
            if (!string.IsNullOrWhiteSpace(ruleId))
                curRuleId = Guid.Parse(ruleId);
            Dictionary<string, AttributePolicyDetails> retPropList = new Dictionary<string, AttributePolicyDetails>();
            try
            {
                /* Policy/[AdminUnit]/{Resview}/{Rule}/{propId} */
                if (policyHolder != null)
                {
                    // First phase: a tree keyed by admin unit, then result view, then rule, then
                    // property ID. Admin-unit and property keys compare case-insensitively, so
                    // "Sales" and "SALES" share a branch. Only branches that match the request or
                    // apply to all are stored.
                    Dictionary<string, Dictionary<Guid,Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>> preparedData = new Dictionary<string, Dictionary<Guid, Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>>(StringComparer.OrdinalIgnoreCase);
                    // With no policy sections the tree stays empty, and an empty dictionary is
                    // returned.
                    if (policyHolder.AttributePolies != null && policyHolder.AttributePolies.Any())
                    {
                        foreach (AttributePolicySectionData apd in policyHolder.AttributePolies)
                        {
                            if (apd.AttributePolicyDefinition != null)
                            {
                                foreach (AttributePolicyDefinition apdef in apd.AttributePolicyDefinition)
                                {
                                    // A definition flagged for all admin units is reduced to the
                                    // single AllAUMarker key and its explicit list is ignored. A
                                    // null list yields no admin units, so the definition
                                    // contributes nothing.
                                    List<string> curAdminUnits = new List<string>(apdef.AdminUnit == null ? new List<string>() : apdef.AdminUnit);
                                    if (apdef.AllAdminUnits)
                                        curAdminUnits = new List<string>() { AllAUMarker };
                                    foreach (string curAu in curAdminUnits)
                                    {
                                        if (curAu != AllAUMarker)
                                        {
                                            // With a null adminUnit this comparison never reports
                                            // equal for a listed unit, so only all-unit
                                            // definitions survive.
                                            if (string.Compare(adminUnit, curAu, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                continue;
                                            }
                                        }
                                        if (!preparedData.ContainsKey(curAu))
                                            preparedData[curAu] = new Dictionary<Guid, Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>();
                                        // Result views follow the same pattern as admin units: the
                                        // all-flag replaces the list with AllMarker, and any other
                                        // ID must equal the requested one.
                                        List<Guid> curResviews = new List<Guid>(apdef.WebQueries == null ? new List<Guid>():apdef.WebQueries);
                                        if (apdef.AllWebQueries)
                                            curResviews = new List<Guid>() { AllMarker };
                                        foreach (Guid curResview in curResviews)
                                        {
                                            if (curResview != AllMarker)
                                            {
                                                // When resviewId was blank, curResviewId is
                                                // Guid.Empty, so only a listed Guid.Empty would
                                                // match here.
                                                if (curResviewId != curResview)
                                                {
                                                    continue;
                                                }
                                            }
                                            if (!preparedData[curAu].ContainsKey(curResview))
                                                preparedData[curAu][curResview] = new Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>();
                                            // Rules, taken from the definition's Actions list, are
                                            // filtered the same way against curRuleId.
                                            List<Guid> curRules = new List<Guid>(apdef.Actions == null ? new List<Guid>() : apdef.Actions);
                                            if (apdef.AllActions)
                                                curRules = new List<Guid>() { AllMarker };
                                            foreach (Guid curRule in curRules)
                                            {
                                                if (curRule != AllMarker)
                                                {
                                                    if (curRuleId != curRule)
                                                    {
                                                        continue;
                                                    }
                                                }
                                                // The rule branch is created even when the
                                                // definition carries no attribute info. That leaves
                                                // an empty dictionary, which adds nothing in the
                                                // second phase.
                                                if (!preparedData[curAu][curResview].ContainsKey(curRule))
                                                    preparedData[curAu][curResview][curRule] = new Dictionary<string, AttributePolicyInfo>(StringComparer.OrdinalIgnoreCase);
                                                if (apdef.AttributesInfo != null && apdef.AttributesInfo.Any())
                                                {
                                                    foreach (AttributePolicyInfo attrInfo in apdef.AttributesInfo)
                                                    {
                                                        //attrID
                                                        if (!preparedData[curAu][curResview][curRule].ContainsKey(attrInfo.PropertyId))
                                                        {
                                                            // Attribute entries without PolicyDetails are
                                                            // skipped, so they neither create nor change a
                                                            // property entry.
                                                            if (attrInfo.PolicyDetails != null)
                                                            {
                                                                // The first definition to mention a property at this
                                                                // key stores its normalized details.
                                                                preparedData[curAu][curResview][curRule][attrInfo.PropertyId] = new AttributePolicyInfo()
                                                                {
                                                                    PropertyId = attrInfo.PropertyId,
                                                                    PolicyDetails = FixPVFormatsAndEtc(attrInfo.PolicyDetails)
                                                                };
                                                            }
                                                        }
                                                        else // merge
                                                        {
                                                            // Later definitions at the same key are merged with
                                                            // MergePolicyInfo, and the newer details take
                                                            // precedence field by field. Definition order is
                                                            // section order, then order within a section.
                                                            AttributePolicyInfo curInfo = preparedData[curAu][curResview][curRule][attrInfo.PropertyId];
                                                            if (attrInfo.PolicyDetails != null)
                                                            {
                                                                preparedData[curAu][curResview][curRule][attrInfo.PropertyId] = MergePolicyInfo(curInfo, new AttributePolicyInfo()
                                                                {
                                                                    PropertyId = attrInfo.PropertyId,
                                                                    PolicyDetails = FixPVFormatsAndEtc(attrInfo.PolicyDetails)
                                                                });
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #region Merging Policy form <All> and spefic setting by <Resview><Rule> for specific admin unit
                    // Second phase: the all-unit branch is collected first and the requested
                    // unit's branch second. Because MergePropPolicy lets later values win, the
                    // requested unit overrides the all-unit policy.
                    List<Dictionary<Guid, Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>> auList = new List<Dictionary<Guid, Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>>();
                    if (preparedData.ContainsKey(AllAUMarker))
                    {
                        auList.Add(preparedData[AllAUMarker]);
                    }
                    // The lookup by adminUnit ignores case because of the comparer given to
                    // preparedData.
                    if (!string.IsNullOrWhiteSpace(adminUnit) && preparedData.ContainsKey(adminUnit))
                    {
                        auList.Add(preparedData[adminUnit]);
                    }
                    foreach (Dictionary<Guid, Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>> curApSection in auList)
                    {
                        #region Figure out ResViews
                        // Within each unit, the all-views branch comes before the requested view.
                        // For example, entries at (all, all, all), (all, V, R), (unit, all, all)
                        // and (unit, V, R) are merged in that order, so (unit, all, all) outranks
                        // (all, V, R) on any field both set.
                        List<Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>> workResviews = new List<Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>();
                        if (curApSection.ContainsKey(AllMarker))
                        {
                            workResviews.Add(curApSection[AllMarker]);
                        }
                        // The requested view is looked up only for a non-blank resviewId, so a
                        // blank request never picks up a Guid.Empty branch here.
                        if (!string.IsNullOrWhiteSpace(resviewId) && curApSection.ContainsKey(curResviewId))
                        {
                            workResviews.Add(curApSection[curResviewId]);
                        }
                        #endregion Figure out ResViews
                        foreach (Dictionary<Guid, Dictionary<string, AttributePolicyInfo>> workRv in workResviews)
                        {
                            #region Figure out Rules
                            // Rules use the same all-then-specific order inside each view.
                            List<Dictionary<string, AttributePolicyInfo>> workRule = new List<Dictionary<string, AttributePolicyInfo>>();
                            if (workRv.ContainsKey(AllMarker))
                            {
                                workRule.Add(workRv[AllMarker]);
                            }
                            if (!string.IsNullOrWhiteSpace(ruleId))
                            {
                                curRuleId = Guid.Parse(ruleId);
                                if (workRv.ContainsKey(curRuleId))
                                {
                                    workRule.Add(workRv[curRuleId]);
                                }
                            }
                            #endregion Figure out Rules
                            foreach (Dictionary<string, AttributePolicyInfo> workRl in workRule)
                            {
                                foreach (KeyValuePair<string, AttributePolicyInfo> workPd in workRl)
                                {
                                    String curPropId = workPd.Key;
                                    AttributePolicyDetails curPd = null;
                                    // Each details object passes through ObjectCopier.Clone before
                                    // merging. A property whose details are null reaches
                                    // MergePropPolicy as null and is ignored there.
                                    if (workPd.Value.PolicyDetails != null)
                                        curPd = ObjectCopier.Clone<AttributePolicyDetails>(workPd.Value.PolicyDetails);
                                    MergePropPolicy(ref retPropList, curPropId, curPd);
                                }
                            }
                        }
                    }
                    #endregion Merging Policy form <All> and spefic setting by <Resview><Rule> for specific admin unit
                }
            }
            catch (Exception exp)
            {
                // Exceptions from the loops above, including the merge helpers, are traced and
                // swallowed.
                PolicyManagerWindowsService.GetLog().Trace(exp, "GetResultAttributePolicy");
            }
            PolicyManagerWindowsService.GetLog().Trace("GetResultAttributePolicy<<");
            return retPropList;
        }

        /// <summary>
        /// Removes entrance of 'not allowed symbols'
        /// </summary>
        /// <returns>Fixed string.</returns>
        static string RemoveProhSymbols(string input)
        {
            if (input == null)
                return null;
            // Strips carriage returns, line feeds, double quotes and angle brackets, then trims.
            // For example, " \"<Ab>\"\r\n " becomes "Ab". A string made only of these symbols and
            // spaces becomes empty, not null.
            return input.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\"", string.Empty).Replace("<", string.Empty).Replace(">", string.Empty).Trim();
        }

        /// <summary>
        /// Performs "Fixup" for possible values.
        /// </summary>
        private static AttributePolicyDetails FixPVFormatsAndEtc(AttributePolicyDetails inData)
        {
            // Possible values are a comma-separated list. A blank list passes through unchanged.
            string workPV = inData.PossibleValues;
            if (!string.IsNullOrWhiteSpace(workPV))
            {
                // Carriage returns act as separators too, while line feeds are removed later by
                // RemoveProhSymbols.
                workPV = workPV.Replace('\r', ',');
                // Example: "a\r\nB,b,<c>" becomes "a,\nB,b,<c>", splits into "a", "\nB", "b" and
                // "<c>", and cleans to "a", "B", "b" and "c".
                var workPVAry = workPV.Split(',');
                // The set drops duplicates without regard to case and keeps the first spelling, so
                // the example keeps "a", "B" and "c" and drops "b".
                HashSet<string> workPVSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Strip forbidden symbols
                foreach (string curPV in workPVAry)
                {
                    string curPVNoSim = RemoveProhSymbols(curPV);
                    if (!string.IsNullOrWhiteSpace(curPVNoSim))
                        workPVSet.Add(curPVNoSim);
                }

                // If every item cleans to nothing, the result is an empty string.
                workPV = string.Join(",", workPVSet);
            }

            // Convert GenerationRule from XML to code expression
            string genRule = inData.Generation;
            if (!string.IsNullOrWhiteSpace(inData.Generation))
            {
                // Generation text is converted only when it contains the GenerationExpresionRule
                // element, with attributes or self-closed. Any other text, such as an expression
                // that is already written, passes through unchanged.
                if (inData.Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || inData.Generation.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                {
                    try
                    {
                        // Line breaks are removed before parsing. If parsing or conversion throws,
                        // the exception is swallowed and genRule keeps the original text.
                        GenerationExpresionRule genRuleXML = GenerationExpresionRule.FromXml(genRule.Trim().Replace("\r", "").Replace("\n", ""));
                        genRule = genRuleXML.GetGenerationExpression(GeneretionExpressionOutputType.Powershell);
                    }
                    catch { }
                }
            }

            string retCustomPoly = null;
            if (!string.IsNullOrWhiteSpace(inData.CustomPolicy))
            {
                // Custom policy text is stored as the Base64 form of its UTF-8 bytes, so "ab"
                // becomes "YWI=". Blank input yields null.
                retCustomPoly = Convert.ToBase64String(Encoding.UTF8.GetBytes(inData.CustomPolicy));
            }

            string retAltPolicy = null;

            try
            {
                // The alternate policy becomes the Base64 of the original XML, then the separator
                // "|~~~|", then the rule. The rule is converted to a PowerShell expression when it
                // is GenerationExpresionRule XML and kept as written otherwise. A blank rule
                // leaves nothing after the separator. Any failure in this block leaves the value
                // null.
                if (!string.IsNullOrWhiteSpace(inData.AltGenerationPolicy))
                {
                    string retAltGenerationPolicyGenExp = null;
                    var tmpAlternateNamePolicy = Encoding.UTF8.GetBytes(inData.AltGenerationPolicy);
                    var altNamePolicy = AlternateNamePolicy.FromXml(inData.AltGenerationPolicy);

                    if (!string.IsNullOrWhiteSpace(altNamePolicy.AlternateGenerationRule))
                    {
                        retAltGenerationPolicyGenExp = altNamePolicy.AlternateGenerationRule;
                        if (altNamePolicy.AlternateGenerationRule.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || altNamePolicy.AlternateGenerationRule.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                        {
                            GenerationExpresionRule genRuleXML = GenerationExpresionRule.FromXml(altNamePolicy.AlternateGenerationRule.Trim().Replace("\r", "").Replace("\n", ""));
                            retAltGenerationPolicyGenExp = genRuleXML.GetGenerationExpression(GeneretionExpressionOutputType.Powershell);
                        }
                    }
                    retAltPolicy = Convert.ToBase64String(tmpAlternateNamePolicy) + "|~~~|" + retAltGenerationPolicyGenExp;
                }
            }
            catch
            {
            }

            // Returns a new details object. Flags and min/max are carried over as they are, while
            // the free-text fields are cleaned with RemoveProhSymbols, so a null field stays null.
            return new AttributePolicyDetails()
                {
                    IsRequired = inData.IsRequired,
                    IsReadOnly = inData.IsReadOnly,
                    IsHidden = inData.IsHidden,
                    MinValue = inData.MinValue,
                    MaxValue = inData.MaxValue,
                    AllowManual = inData.AllowManual,
                    Mask = RemoveProhSymbols(inData.Mask),
                    MaskError = RemoveProhSymbols(inData.MaskError),
                    OvrLabel = RemoveProhSymbols(inData.OvrLabel),
                    Generation = genRule,
                    ProhibitChars = RemoveProhSymbols(inData.ProhibitChars),
                    DefaultValue = RemoveProhSymbols(inData.DefaultValue),
                    PossibleValues = workPV,
                    CustomPolicy = retCustomPoly,
                    AltGenerationPolicy = retAltPolicy,
                };
        }

        /// <summary>
        /// Merging policy in manner policy in pi2 - rewrites policy in pi1. 
        /// </summary>
        private static AttributePolicyInfo MergePolicyInfo(AttributePolicyInfo pi1, AttributePolicyInfo pi2)
        {
            // The result shares pi1's PolicyDetails object, so the updates below also change the
            // details pi1 refers to.
            AttributePolicyInfo retVal = new AttributePolicyInfo(){PropertyId = pi1.PropertyId, PolicyDetails = pi1.PolicyDetails};

            // Flags only ever move to true: a true in pi2 is copied, and anything else leaves
            // pi1's value. A later definition therefore cannot clear a flag set by an earlier one.
            if (pi2.PolicyDetails.IsRequired == true)
            {
                retVal.PolicyDetails.IsRequired = pi2.PolicyDetails.IsRequired;
            }

            if (pi2.PolicyDetails.IsReadOnly == true)
            {
                retVal.PolicyDetails.IsReadOnly = pi2.PolicyDetails.IsReadOnly;
            }

            if (pi2.PolicyDetails.IsHidden == true)
            {
                retVal.PolicyDetails.IsHidden = pi2.PolicyDetails.IsHidden;
            }

            if (pi2.PolicyDetails.AllowManual == true)
            {
                retVal.PolicyDetails.AllowManual = pi2.PolicyDetails.AllowManual;
            }

            // Min and max take pi2's value whenever it is non-null.
            if (pi2.PolicyDetails.MinValue != null)
            {
                retVal.PolicyDetails.MinValue = pi2.PolicyDetails.MinValue;
            }

            if (pi2.PolicyDetails.MaxValue != null)
            {
                retVal.PolicyDetails.MaxValue = pi2.PolicyDetails.MaxValue;
            }

            // Text fields take pi2's value only when it has non-whitespace content. A blank value
            // in pi2 keeps pi1's text.
            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.Mask))
            {
                retVal.PolicyDetails.Mask = pi2.PolicyDetails.Mask;
            }

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.DefaultValue))
            {
                retVal.PolicyDetails.DefaultValue = pi2.PolicyDetails.DefaultValue;
            }

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.PossibleValues))
            {
                retVal.PolicyDetails.PossibleValues = pi2.PolicyDetails.PossibleValues;
            }

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.Generation))
            {
                retVal.PolicyDetails.Generation = pi2.PolicyDetails.Generation;
            }

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.ProhibitChars))
            {
                retVal.PolicyDetails.ProhibitChars = pi2.PolicyDetails.ProhibitChars;
            }

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.MaskError))
            {
                retVal.PolicyDetails.MaskError = pi2.PolicyDetails.MaskError;
            }

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.OvrLabel))
            {
                retVal.PolicyDetails.OvrLabel = pi2.PolicyDetails.OvrLabel;
            }

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.CustomPolicy))
            {
                retVal.PolicyDetails.CustomPolicy = pi2.PolicyDetails.CustomPolicy;
            }

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.AltGenerationPolicy))
            {
                retVal.PolicyDetails.AltGenerationPolicy = pi2.PolicyDetails.AltGenerationPolicy;
            }

            return retVal;
        }

        /// <summary>
        /// Merging "Attribute" policy (newly acquired, into current one)
        /// </summary>
        private static void MergePropPolicy(ref Dictionary<string, AttributePolicyDetails> propList, string propId, AttributePolicyDetails propInfo)
        {
            // If something empty - just exit
            if (propInfo == null || propList == null || string.IsNullOrWhiteSpace(propId))
                return;

            // An existing entry is updated in place. Flags again only move to true, and every
            // other field is replaced when the incoming value is non-null. Unlike MergePolicyInfo,
            // an empty or whitespace string counts as a value here, so a cleaned-out Mask from a
            // more specific level overwrites earlier text.
            if (propList.ContainsKey(propId))
            {
                AttributePolicyDetails curPolicy = propList[propId];
                if (propInfo.MinValue != null)
                {
                    curPolicy.MinValue = propInfo.MinValue;
                }
                if (propInfo.MaxValue != null)
                {
                    curPolicy.MaxValue = propInfo.MaxValue;
                }
                if (propInfo.IsRequired == true)
                {
                    curPolicy.IsRequired = propInfo.IsRequired;
                }
                if (propInfo.IsReadOnly == true)
                {
                    curPolicy.IsReadOnly = propInfo.IsReadOnly;
                }
                if (propInfo.AllowManual == true)
                {
                    curPolicy.AllowManual = propInfo.AllowManual;
                }
                if (propInfo.IsHidden == true)
                {
                    curPolicy.IsHidden = propInfo.IsHidden;
                }
                if (propInfo.Mask != null)
                {
                    curPolicy.Mask = propInfo.Mask;
                }
                if (propInfo.MaskError != null)
                {
                    curPolicy.MaskError = propInfo.MaskError;
                }
                if (propInfo.Generation != null)
                {
                    curPolicy.Generation = propInfo.Generation;
                }
                if (propInfo.ProhibitChars != null)
                {
                    curPolicy.ProhibitChars = propInfo.ProhibitChars;
                }
                if (propInfo.DefaultValue != null)
                {
                    curPolicy.DefaultValue = propInfo.DefaultValue;
                }
                if (propInfo.PossibleValues != null)
                {
                    curPolicy.PossibleValues = propInfo.PossibleValues;
                }
                if (propInfo.OvrLabel != null)
                {
                    curPolicy.OvrLabel = propInfo.OvrLabel;
                }
                if (propInfo.CustomPolicy != null)
                {
                    curPolicy.CustomPolicy = propInfo.CustomPolicy;
                }
                if (propInfo.AltGenerationPolicy != null)
                {
                    curPolicy.AltGenerationPolicy = propInfo.AltGenerationPolicy;
                }
                propList[propId] = curPolicy;
            }
            else
            {
                // A property seen for the first time takes the incoming object itself, and later
                // merges then modify that object.
                propList[propId] = propInfo;
            }
        }

        #region AD

        /// <summary>
        /// Builds a PSCredential from the "AD_Credentials" entry of the "PM.Ext.AD" extension
        /// settings. It returns null when db is null, when the entry is missing, or when its value
        /// is not a self-closing Credentials element that starts with the exact UTF-16 XML
        /// declaration.
        /// </summary>
        internal static PSCredential GetDefaultADCredential(DbManager db)
        {
            PSCredential retValue = null;
            PolicyManagerWindowsService.GetLog().Trace("GetDefaultADCredential>>");
            if (db == null)
            {
                return null;
            }

            var settList = db.GetExtSettings("PM.Ext.AD");
            var sett = settList != null ? settList.Find(s => s.Id == "AD_Credentials") : null;
            if (sett != null && !string.IsNullOrWhiteSpace(sett.Val) && sett.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && sett.Val.EndsWith("/>"))
            {
                try
                {
                    // The U attribute gives the user name. The P attribute is decrypted with
                    // DataProtector.DecryptStringAes using the key from DbManager.GetEk, and the
                    // plain text is appended character by character to a SecureString for the
                    // PSCredential. Any failure is logged as an error, and null is returned.
                    using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(sett.Val)))
                    {
                        reader.ReadToFollowing("Credentials");
                        reader.MoveToAttribute("U");
                        var name = reader.ReadContentAsString();
                        reader.MoveToAttribute("P");
                        string pass = Common.Misc.DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                        var sec = new System.Security.SecureString();
                        foreach (var ch in pass)
                            sec.AppendChar(ch);
                        retValue = new PSCredential(name, sec);
                    }
                }
                catch (Exception exp)
                {
                    PolicyManagerWindowsService.GetLog().Error(exp, "Failed to get PSCredential");
                }
            }
            return retValue;
        }

        /// <summary>
        /// Parses managed domains and forests XML and fills each entry's Credentials from its
        /// Credential XML. A blank input or a failed parse yields an empty root node instead of
        /// null.
        /// </summary>
        public static ManagedDomainsRootNode GetManagedDomainSettingsFromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return new ManagedDomainsRootNode();
            }
            try
            {
                var mdrn = ManagedDomainsRootNode.FromXml(xml);
                if (mdrn != null && mdrn.Domains != null && mdrn.Domains.Count > 0)
                {
                    foreach (var ded in mdrn.Domains)
                    {
                        // Uses the same credential format and decoding as GetDefaultADCredential.
                        // If one domain fails, the error is logged and the loop goes on, leaving
                        // that entry's Credentials unchanged.
                        if (!string.IsNullOrWhiteSpace(ded.Credential) && ded.Credential.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && ded.Credential.EndsWith("/>"))
                        {
                            try
                            {
                                using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(ded.Credential)))
                                {
                                    reader.ReadToFollowing("Credentials");
                                    reader.MoveToAttribute("U");
                                    var name = reader.ReadContentAsString();
                                    reader.MoveToAttribute("P");
                                    string pass = Common.Misc.DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                                    var sec = new System.Security.SecureString();
                                    foreach (var ch in pass)
                                        sec.AppendChar(ch);
                                    ded.Credentials = new PSCredential(name, sec);
                                }
                            }
                            catch (Exception exp)
                            {
                                PolicyManagerWindowsService.GetLog().Error(exp, "Failed to get PSCredential");
                            }
                        }
                    }
                }
                if (mdrn != null && mdrn.Forests != null && mdrn.Forests.Count > 0)
                {
                    foreach (var ded in mdrn.Forests)
                    {
                        // Forests are handled exactly like domains.
                        if (!string.IsNullOrWhiteSpace(ded.Credential) && ded.Credential.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && ded.Credential.EndsWith("/>"))
                        {
                            try
                            {
                                using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(ded.Credential)))
                                {
                                    reader.ReadToFollowing("Credentials");
                                    reader.MoveToAttribute("U");
                                    var name = reader.ReadContentAsString();
                                    reader.MoveToAttribute("P");
                                    string pass = Common.Misc.DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                                    var sec = new System.Security.SecureString();
                                    foreach (var ch in pass)
                                        sec.AppendChar(ch);
                                    ded.Credentials = new PSCredential(name, sec);
                                }
                            }
                            catch (Exception exp)
                            {
                                PolicyManagerWindowsService.GetLog().Error(exp, "Failed to get PSCredential");
                            }
                        }
                    }
                }
                return mdrn;
            }
            catch (Exception exp)
            {
                PolicyManagerWindowsService.GetLog().Error(exp, "Failed FromXml");
            }
            return new ManagedDomainsRootNode();
        }

        /// <summary>
        /// Reads the "AD_ManagedDomains" value from the "PM.Ext.AD" settings and parses it. It
        /// returns null when db is null or the setting is absent or blank. Callers must tell that
        /// null apart from the empty root returned for XML that cannot be parsed.
        /// </summary>
        public static ManagedDomainsRootNode GetCurrentManagedDomainSettings(DbManager db)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetCurrentManagedDomainSettings>>");
            if (db == null)
            {
                return null;
            }
            var extSetList = db.GetExtSettings("PM.Ext.AD");
            if (extSetList != null)
            {
                var s = extSetList.Find(x => x.Id == "AD_ManagedDomains");
                if (s != null && !string.IsNullOrWhiteSpace(s.Val))
                {
                    var x = GetManagedDomainSettingsFromXml(s.Val);
                    PolicyManagerWindowsService.GetLog().Trace("GetCurrentManagedDomainSettings<<");
                    return x;
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("GetCurrentManagedDomainSettings<< null");
            return null;
        }

        private PSCredential GetADDomainCredential(string strDomain)
        {
            var docManager = GetManagedDomainsMappingTable();
            return null;
        }

        /// <summary>
        /// Resolves managed domains through this host's _dbManager, with the same null and
        /// empty-root results as GetCurrentManagedDomainSettings.
        /// </summary>
        public ManagedDomainsRootNode GetManagedDomainsMappingTable()
        {
            return GetCurrentManagedDomainSettings(_dbManager);
        }

        #endregion AD
    }
}
