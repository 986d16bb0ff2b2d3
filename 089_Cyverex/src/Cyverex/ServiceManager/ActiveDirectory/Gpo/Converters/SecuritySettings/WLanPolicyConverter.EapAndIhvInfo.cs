/*
 * Turns wireless-profile settings into ExpandoObjects whose keys are localized resource strings,
 * for display as Group Policy settings. ConvertOneXEapInfo reads an EAP configuration XML element:
 * it finds the method type, adds the properties for that type, and calls itself on an inner EAP
 * element when one is present. Its local lookups share one mutable search root, which the method
 * moves into PEAP extensions and then back, so the order of the blocks matters. ConvertIhvInfo
 * reads a dynamic IHV object and renders its OUI header bytes as hex text.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal partial class WLanPolicyConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Numeric EAP method codes compared with the parsed Type text; any other value gets no type
    /// label and skips every type-specific block below.
    /// </summary>
    private const int EapTypeTls = 13;
    private const int EapTypePeap = 25;
    private const int EapTypeMschapv2 = 26;


    /// <summary>
    /// Returns an empty object when eapConfig is null. Returns null when the Type text is not an
    /// integer, so a nested call can place null under the inner-EAP key.
    /// </summary>
    private ExpandoObject ConvertOneXEapInfo(XmlElement eapConfig)
    {
        static policyState CreateEnabledItem(string value)
        {
            // Convert.ToBoolean accepts "true" or "false" in any case and throws FormatException
            // on any other text, so a malformed flag stops the whole conversion.
            if (!(Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture)))
            {
                return policyState.Disabled;
            }

            return policyState.Enabled;
        }

        var props = new ExpandoObject();
        var propDic = (props as IDictionary<string, object>)!;
        var xmlElem = eapConfig;

        // Captures the variable xmlElem, not its value, so later reassignments change where
        // lookups search. It matches descendants at any depth and returns the InnerXml of the
        // first one in document order, which is raw markup if that element has children.
        string? GetElementByTagName(string tag)
        {
            var elements = xmlElem.GetElementsByTagName(tag);
            return elements.Count > 0 ? elements[0]!.InnerXml! : null;
        }

        // Reads only the first ServerValidation descendant and joins the text of every matching
        // child, for example two hashes "A1" and "B2" give "A1; B2". It returns null without
        // ServerValidation and an empty string when that element has no matches.
        string? EnumerateTrustedRootCA(string tag)
        {
            var validElements = xmlElem.GetElementsByTagName("ServerValidation");
            if (validElements.Count > 0)
            {
                XmlNodeList authDcList = ((XmlElement)validElements[0]!).GetElementsByTagName(tag);

                var hashList = authDcList.OfType<XmlNode>().Select(dc => dc.InnerXml);
                return string.Join("; ", hashList);
            }

            return null;
        }

        if (eapConfig != null)
        {
            // Stays 0 when no Type element exists, so only the server-validation and inner-EAP
            // steps can still add entries.
            int iEapType = default;
            var eType = GetElementByTagName("Type");
            if (eType != null)
            {
                if (!int.TryParse(eType, out iEapType))
                {
                    return null!;
                }

                if (iEapType.Equals(EapTypeTls))
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.eapType"),
                        utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.eapTypeCert"));
                }
                else if (iEapType.Equals(EapTypePeap))
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.eapType"),
                        utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.eapTypePeap"));
                }
                else if (iEapType.Equals(EapTypeMschapv2))
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.eapType"),
                        utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.eapTypeMschapv2"));

                    // Winlogon credential use is reported only for this method type.
                    var eUsewinlogon = GetElementByTagName("UseWinLogonCredentials");
                    if (eUsewinlogon != null)
                    {
                        propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.useWinlogon"),
                            CreateEnabledItem(eUsewinlogon));
                    }
                }
            }

            // For PEAP the search root narrows to the first PeapExtensions element, so the
            // PerformServerValidation lookup below finds the flag inside the extensions.
            if (iEapType.Equals(EapTypePeap))
            {
                XmlNodeList peapExlist = xmlElem.GetElementsByTagName("PeapExtensions");
                if (peapExlist.Count > 0)
                {
                    xmlElem = (XmlElement)peapExlist[0]!;
                }
            }

            var ePerformserverValidation = GetElementByTagName("PerformServerValidation");
            if (ePerformserverValidation != null)
            {
                propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.performValidation"),
                    CreateEnabledItem(ePerformserverValidation));
                // Restores the full element so that ServerNames and the trusted CA list are
                // searched across the whole configuration. When the flag is absent, the root stays
                // narrowed until the PEAP block resets it.
                xmlElem = eapConfig;

                // Ordinal comparison: only the exact text "true" adds the detail entries, even
                // though "True" already shows as Enabled above.
                if (ePerformserverValidation.Equals("true") == true)
                {
                    var eServernames = GetElementByTagName("ServerNames");
                    if (eServernames != null)
                    {
                        propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.serverNames"), eServernames);
                    }

                    var eTrustedRootCa = EnumerateTrustedRootCA("TrustedRootCA");
                    if (!string.IsNullOrEmpty(eTrustedRootCa))
                    {
                        propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.trustedCAs"), eTrustedRootCa);
                    }

                    var eDisableUserprompt = GetElementByTagName("DisableUserPromptForServerValidation");
                    if (eDisableUserprompt != null)
                    {
                        propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.disableUserPrompt"),
                            CreateEnabledItem(eDisableUserprompt));
                    }
                }
            }

            if (iEapType.Equals(EapTypeTls))
            {
                var eSmartCard = GetElementByTagName("SmartCard");

                // Presence alone selects smart card mode; the element's content is ignored, and
                // the entry is always Enabled.
                if (eSmartCard != null)
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.useSmartCard"),
                        CreateEnabledItem("true"));
                }
                else
                {
                    // Without a SmartCard element, certificate use is reported as Enabled, and the
                    // simple-selection flag is added only when it is present.
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.useCertificate"),
                        CreateEnabledItem("true"));

                    var eSelectsimplecert = GetElementByTagName("SimpleCertSelection");
                    if (eSelectsimplecert != null)
                    {
                        propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.useSimpleCert"),
                            CreateEnabledItem(eSelectsimplecert));
                    }
                }

                var eDifferentUsername = GetElementByTagName("DifferentUsername");
                if (eDifferentUsername != null)
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.useDifferentUserName"),
                        CreateEnabledItem(eDifferentUsername));
                }
            }

            if (iEapType.Equals(EapTypePeap))
            {
                // Resets the root because the PeapExtensions narrowing may still be in effect when
                // PerformServerValidation was missing.
                xmlElem = eapConfig;

                var eFastReconnect = GetElementByTagName("FastReconnect");
                if (eFastReconnect != null)
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.fastReconnect"),
                        CreateEnabledItem(eFastReconnect));
                }

                var eRequireBinding = GetElementByTagName("RequireCryptoBinding");
                if (eRequireBinding != null)
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.requireCryptBind"),
                        CreateEnabledItem(eRequireBinding));
                }

                var eNapQuarantineEnabled = GetElementByTagName("EnableQuarantineChecks");
                if (eNapQuarantineEnabled != null)
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.enableQuarantine"),
                        CreateEnabledItem(eNapQuarantineEnabled));
                }


                var eIdentityPrivacy = GetElementByTagName("EnableIdentityPrivacy");
                if (eIdentityPrivacy != null)
                {
                    propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.identityPrivacy"),
                        CreateEnabledItem(eIdentityPrivacy));

                    // The anonymous name is shown only when privacy is exactly "true"; for "false"
                    // the name is skipped even if present.
                    if (eIdentityPrivacy.Equals("true") == true)
                    {
                        var anonymousIndentity = GetElementByTagName("AnonymousUserName");
                        if (anonymousIndentity != null)
                        {
                            propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.EapConfig.anonymousUserName"),
                                anonymousIndentity);
                        }
                    }
                }
            }

            // Searches the current root, which at this point is the full configuration for PEAP
            // and for the other types alike.
            if (GetElementByTagName("InnerEapOptional") != null)
            {
                // if has inner EAP
                XmlNodeList eapConfigList = xmlElem.GetElementsByTagName("Eap");
                // Index 0 is taken to be this method's own Eap descendant, so the inner method is
                // the second Eap in document order; with fewer than two, nothing is nested.
                if (eapConfigList.Count > 1)
                {
                    var innerEapConfig = (XmlElement)eapConfigList[1]!;

                    if (innerEapConfig != null)
                    {
                        // The recursion returns a nested ExpandoObject, or null if the inner Type
                        // is not numeric. Deeper Eap elements are handled by the same rule.
                        propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.TableTitles.InnerEapConfig"),
                            ConvertOneXEapInfo(innerEapConfig));
                    }
                }
            }
        }

        return props;
    }

    private ExpandoObject ConvertIhvInfo(dynamic wlanProfileIhv)
    {
        // Non-byte-array values, including null, yield null, so the entry is still added but with
        // a null value.
        static string? ConvertBytesToHex(object data)
        {
            if (data != null && data is byte[] bytes)
            {
                // Formats as hyphen-separated uppercase pairs, for example bytes 0x0A, 0x1B give
                // "0A-1B".
                return BitConverter.ToString(bytes);
            }

            return null;
        }

        var props = new ExpandoObject();
        var propDic = (props as IDictionary<string, object>)!;


        // Both header fields must be non-null, otherwise the result stays empty. Dynamic member
        // access throws at run time if OuiHeader, Type or Oui does not exist on the object.
        if (wlanProfileIhv.OuiHeader != null && wlanProfileIhv.OuiHeader.Type != null && wlanProfileIhv.OuiHeader.Oui != null)
        {
            propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.IHV.OUIHeader.OUI"), ConvertBytesToHex(wlanProfileIhv.OuiHeader.Oui));

            propDic.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.IHV.OUIHeader.type"), ConvertBytesToHex(wlanProfileIhv.OuiHeader.Type));
        }
        return props;
    }
}
