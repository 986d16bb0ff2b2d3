/*
 * Converts a group policy report object for LAN policy into a gpoLanPolicy, with the profile
 * details flattened into an indented JSON string. Input members are read by name, through the base
 * class's Get and through dynamic access, so the converter works on report types from whatever
 * assembly the input comes from. ConvertPolicySetting first sets the shared utils from that
 * assembly. The profile, MSM, OneX and EAP helpers all look up their display titles through utils,
 * so the JSON keys are resource texts rather than fixed names. The EAP helper parses the profile's
 * raw XML and recurses into a nested inner EAP element when one is present.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.ActiveDirectory.Gpo;
using Newtonsoft.Json.Converters;
using Formatting = Newtonsoft.Json.Formatting;
using JsonConvert = Newtonsoft.Json.JsonConvert;

internal class LanPolicyConverter : GpoSettingConverterBase
{
  protected readonly ILog _log;
  protected readonly IJsonSerializer _jsonSerializer;
  /// <summary>
  /// Resource key prefixes: the Dot3Svc tables supply the MSM titles, and the WLanSvc tables supply
  /// the OneX and EAP texts.
  /// </summary>
  private const string NsDot3Svc = "Settings.Windows.Security.Dot3Svc";
  private const string NsWLanSvc = "Settings.Windows.Security.WLanSvc";

  public LanPolicyConverter(ILog log, IJsonSerializer jsonSerializer) : base()
  {
    _log = log;
    _jsonSerializer = jsonSerializer;
  }

  public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
  {
    var globalFlags = Get<object>(input, "GlobalFlags");
    var profileListAsString = Get<object>(input, "ProfileList");
    var profilesOrig = Get<object>(input, "Profiles");

    // utils is replaced on every call and built from the input's own assembly. It must be set
    // before the serialization below, because the Select there is lazy and ConvertProfileInfo only
    // runs while SerializeObject enumerates it.
    utils = new ReflectionUtils(input.GetType().Assembly);

    // When the report carries no parsed Profiles, the raw ProfileList is handed to the static
    // DeserializeLanProfileList in that same assembly. A null or non-enumerable result leaves
    // profileList null.
    var profiles = profilesOrig ?? utils.InvokeStatic(
      "Microsoft.GroupPolicy.Reporting.Extensions.Dot3Svc.Dot3SvcSetting",
      "DeserializeLanProfileList", profileListAsString);

    string? profileList = null;

    if (profiles is IEnumerable profileEnumerable)
    {
      // Each profile becomes one array element, and profiles without MSM security serialize as
      // null entries. StringEnumConverter writes enum values, such as the policyState items, by
      // name instead of number.
      profileList = JsonConvert.SerializeObject(
        profileEnumerable.OfType<object>().Select(ConvertProfileInfo),
        Formatting.Indented,
        new StringEnumConverter());
    }

    // The path appends the ResPath.LanPolicies segment to context.Path, with a slash between them.
    var poilcy = new gpoLanPolicy
    {
      name = Get<string>(input, "Name"),
      description = Get<string?>(input, "Description"),
      enableAutoConfig = ConvertToSwitch(globalFlags, "EnableAutoConfig"),
      enableExplicitCreds = ConvertToSwitch(globalFlags, "EnableExplicitCreds"),
      blockPeriod = Get<string>(input, "BlockPeriod"),
      profileList = profileList,
      path = $"{context.Path}/{ResPath.LanPolicies}",
    };

    return poilcy;
  }

  /// <summary>
  /// Used by the instance helpers for every resource lookup. It is only usable after
  /// ConvertPolicySetting has assigned it, and each later call overwrites it.
  /// </summary>
  internal ReflectionUtils utils { get; set; }

  /// <summary>
  /// Returns null when Msm or its Security is missing, so that profile contributes only a null
  /// array entry.
  /// </summary>
  private ExpandoObject? ConvertProfileInfo(
    dynamic lanProfile)
  {
    if (lanProfile.Msm != null
        && lanProfile.Msm.Security != null)
    {
      var expando = new ExpandoObject();
      // The expando is filled through IDictionary, whose Add throws ArgumentException if two
      // resolved titles are the same text.
      var kvps = (IDictionary<string, object?>)expando;

      var msmName = utils.GetResourceString(
        $"{NsDot3Svc}.TableTitles.MSMSecurity");
      kvps.Add(msmName, ConvertMsmInfo(lanProfile.Msm));

      // The OneX table is added only when OneX is present; otherwise the profile holds just the
      // MSM table.
      if (lanProfile.Msm.Security.OneX != null)
      {
        var oneXName = utils.GetResourceString(
          $"{NsWLanSvc}.TableTitles.OneX");

        kvps.Add(oneXName, ConvertOneXInfo(lanProfile.Msm.Security.OneX));
      }

      return expando;
    }

    return null;
  }

  /// <summary>
  /// Both switches come from Msm.Security, which ConvertProfileInfo has already checked for null
  /// before calling this.
  /// </summary>
  private ExpandoObject ConvertMsmInfo(dynamic lanProfileMsm)
  {
    var expando = new ExpandoObject();
    var kvps = (IDictionary<string, object?>)expando;

    kvps.Add(utils.GetResourceString(
      $"{NsDot3Svc}.Profile.oneXEnabled"),
      ConvertToSwitch(lanProfileMsm.Security, "OneXEnabled"));

    kvps.Add(utils.GetResourceString(
      $"{NsDot3Svc}.Profile.oneXEnforced"),
      ConvertToSwitch(lanProfileMsm.Security, "OneXEnforced"));

    return expando;
  }

  /// <summary>
  /// The mode value is interpolated through its ToString into the resource key, so an enum value
  /// contributes its name. Any exception from the lookup becomes fixed fallback text instead of
  /// failing the whole conversion.
  /// </summary>
  internal static string? MapAuthModeString(
    object? oneXAuthMode,
    ReflectionUtils resUtils)
  {
    try
    {
      return resUtils.GetResourceString(
        $"{NsWLanSvc}.StringTable.authMode.{oneXAuthMode}");
    }
    catch (Exception)
    {
      return "Invalid Auth Mode";
    }
  }

  /// <summary>
  /// Same scheme as MapAuthModeString, applied to the supplicant mode table.
  /// </summary>
  internal static string? MapSupplicantModeString(
    object? oneXSupplicantMode,
    ReflectionUtils resUtils)
  {
    try
    {
      return resUtils.GetResourceString(
        $"{NsWLanSvc}.StringTable.SupplicantMode.{oneXSupplicantMode}");
    }
    catch (Exception)
    {
      return "Invalid Supplicant Mode";
    }
  }


  /// <summary>
  /// Members paired with a Specified flag are added only when that flag is true. The four timing
  /// values are always added and hold null when absent, through the ?.ToString calls.
  /// </summary>
  private ExpandoObject ConvertOneXInfo(dynamic oneX)
  {

    var expando = new ExpandoObject();
    var kvps = (IDictionary<string, object?>)expando;

    if (oneX.CacheUserDataSpecified)
    {
      kvps.Add(
        utils.GetResourceString(
          $"{NsWLanSvc}.OneX.cacheUserData"),
        ConvertToSwitch(oneX, "CacheUserData"));
    }

    if (oneX.AuthModeSpecified)
    {
      kvps.Add(
        utils.GetResourceString(
          $"{NsWLanSvc}.OneX.authMode"),
        MapAuthModeString(oneX.AuthMode, utils));
    }

    if (oneX.SupplicantModeSpecified)
    {
      kvps.Add(
        utils.GetResourceString(
          $"{NsWLanSvc}.OneX.supplicantMode"),
        MapSupplicantModeString(oneX.SupplicantMode, utils));
    }

    // MaxAuthFailures is gated by a null check rather than a Specified flag, and is written in its
    // string form.
    if (oneX.MaxAuthFailures != null)
    {
      kvps.Add(
        utils.GetResourceString(
          $"{NsWLanSvc}.OneX.maxAuthFailures"),
        $"{oneX.MaxAuthFailures}");
    }

    kvps.Add(
      utils.GetResourceString(
        $"{NsWLanSvc}.OneX.maxStart"),
      oneX.MaxStart?.ToString());
    kvps.Add(
      utils.GetResourceString(
        $"{NsWLanSvc}.OneX.heldPeriod"),
      oneX.HeldPeriod?.ToString());
    kvps.Add(
      utils.GetResourceString(
        $"{NsWLanSvc}.OneX.startPeriod"),
      oneX.StartPeriod?.ToString());
    kvps.Add(
      utils.GetResourceString(
        $"{NsWLanSvc}.OneX.authPeriod"),
      oneX.AuthPeriod?.ToString());

    // add singlesignon support
    if (oneX.SingleSignOn != null)
    {
      // Once SingleSignOn exists, SsoType is always added, as its ToString text.
      kvps.Add(
        utils.GetResourceString(
          $"{NsWLanSvc}.OneX.SsoType"),
        oneX.SingleSignOn.SsoType.ToString());

      if (oneX.SingleSignOn.MaxDelaySpecified)
      {
        kvps.Add(
          utils.GetResourceString(
            $"{NsWLanSvc}.OneX.MaxDelay"),
          oneX.SingleSignOn.MaxDelay?.ToString());
      }

      if (oneX.SingleSignOn.UserBasedVirtualLanSpecified)
      {
        // Unlike MaxDelay, this value and AllowAdditionalDialogs are stored as raw values, so JSON
        // writes them with their own type rather than as strings.
        kvps.Add(
          utils.GetResourceString(
            $"{NsWLanSvc}.OneX.UserBasedVirtualLan"),
          oneX.SingleSignOn.UserBasedVirtualLan);
      }

      if (oneX.SingleSignOn.AllowAdditionalDialogsSpecified)
      {
        kvps.Add(
          utils.GetResourceString(
            $"{NsWLanSvc}.OneX.AllowAdditionalDialogs"),
          oneX.SingleSignOn.AllowAdditionalDialogs);
      }

      if (oneX.SingleSignOn.MaxDelayWithAdditionalDialogsSpecified)
      {
        kvps.Add(
          utils.GetResourceString(
            $"{NsWLanSvc}.OneX.MaxDelayWithAdditionalDialogs"),
          oneX.SingleSignOn.MaxDelayWithAdditionalDialogs.ToString());
      }
    }

    // Only the first Any element is used. The as cast yields null for a node that is not an
    // XmlElement, and ConvertOneXEapInfo then returns an empty object.
    if (oneX.EapConfig != null && oneX.EapConfig.Any[0] != null)
    {
      kvps.Add(
        utils.GetResourceString(
          $"{NsWLanSvc}.TableTitles.OneXEapConfig"),
        ConvertOneXEapInfo(oneX.EapConfig.Any[0] as XmlElement));
    }

    return expando;
  }

  /// <summary>
  /// Reads the EAP XML through the xmlElem cursor. Returns null only when Type exists but is not an
  /// integer. A missing Type leaves eapType at 0, so only the PerformServerValidation and
  /// InnerEapOptional reads run.
  /// </summary>
  private ExpandoObject? ConvertOneXEapInfo(
    XmlElement eapConfig)
  {
    ExpandoObject? expando = new ExpandoObject();
    var eapKvps = (IDictionary<string, object?>)expando;

    XmlElement xmlElem = null;

    if (eapConfig != null)
    {
      xmlElem = eapConfig;
      var eapType = 0;

      // TryReadElement searches xmlElem, not eapConfig, so every lookup depends on which element
      // xmlElem points to at that moment; the reassignments below are what scope each read.
      if (TryReadElement("Type", out var value))
      {
        // GetElementsByTagName searches all descendants, so this is the first Type at any depth,
        // in document order.
        if (!int.TryParse(value, out eapType))
        {
          return null;
        }

        if (eapType.Equals(13))  // Eap MsSmartCard Or TLS certificates
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.eapType"),
            utils.GetResourceString(
          $"{NsWLanSvc}.OneX.EapConfig.eapTypeCert"));
        }
        else if (eapType.Equals(25)) // Eap PEAP
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.eapType"),
            utils.GetResourceString(
          $"{NsWLanSvc}.OneX.EapConfig.eapTypePeap"));
        }
        else if (eapType.Equals(26)) // Eap MS CHAP V2
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.eapType"),
            utils.GetResourceString(
          $"{NsWLanSvc}.OneX.EapConfig.eapTypeMschapv2"));

          if (TryReadElement("UseWinLogonCredentials", out value))
          {
            eapKvps.Add(
              utils.GetResourceString(
                $"{NsWLanSvc}.OneX.EapConfig.useWinlogon"),
              CreateEnabledItem(value));
          }
        }
      }

      if (eapType.Equals(25))
      {
        // For type 25, the PerformServerValidation read below looks inside the first
        // PeapExtensions element. Without one, the cursor stays on the whole config.
        XmlNodeList peapExtensionList = xmlElem.GetElementsByTagName("PeapExtensions");

        if (peapExtensionList.Count > 0)
        {
          xmlElem = (XmlElement)peapExtensionList[0];
        }
      }

      string performServerValidation;
      if (TryReadElement("PerformServerValidation", out performServerValidation))
      {
        eapKvps.Add(
          utils.GetResourceString(
            $"{NsWLanSvc}.OneX.EapConfig.performValidation"),
          CreateEnabledItem(performServerValidation));

        // The cursor is reset so that ServerNames and the prompt flag are searched in the whole
        // config, not only in PeapExtensions.
        xmlElem = eapConfig;

        // This is an exact, case-sensitive match, while CreateEnabledItem accepts true or false in
        // any casing.
        if (performServerValidation.Equals("true"))
        {
          string serverNames;
          if (TryReadElement("ServerNames", out serverNames))
          {
            eapKvps.Add(
              utils.GetResourceString(
                $"{NsWLanSvc}.OneX.EapConfig.serverNames"),
              serverNames);
          }

          string disableUserPromptForServerValidation;
          if (TryReadElement("DisableUserPromptForServerValidation",
                 out disableUserPromptForServerValidation))
          {
            eapKvps.Add(
              utils.GetResourceString(
                $"{NsWLanSvc}.OneX.EapConfig.disableUserPrompt"),
              CreateEnabledItem(disableUserPromptForServerValidation));
          }
        }
      }

      if (eapType.Equals(13))  // Eap MsSmartCard Or TLS certificates
      {
        string smartCard;
        // The presence of a SmartCard element alone selects the smart card entry; its content is
        // never read.
        if (TryReadElement("SmartCard", out smartCard))
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.useSmartCard"),
            CreateEnabledItem("true"));
        }
        else
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.useCertificate"),
            CreateEnabledItem("true"));

          string simpleCertSelection;
          if (TryReadElement("SimpleCertSelection", out simpleCertSelection))
          {
            eapKvps.Add(
              utils.GetResourceString(
                $"{NsWLanSvc}.OneX.EapConfig.useSimpleCert"),
              CreateEnabledItem(simpleCertSelection));
          }
        }

        string differentUsername;
        if (TryReadElement("DifferentUsername", out differentUsername))
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.useDifferentUserName"),
            CreateEnabledItem(differentUsername));
        }
      }

      if (eapType.Equals(25))
      {
        // Resets the cursor for the PEAP options. This covers the case where
        // PerformServerValidation was absent and the cursor still points at PeapExtensions.
        xmlElem = eapConfig;

        var fastReconnect = string.Empty;
        if (TryReadElement("FastReconnect", out fastReconnect))
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.fastReconnect"),
            CreateEnabledItem(fastReconnect));
        }

        var requireCryptoBinding = string.Empty;
        if (TryReadElement("RequireCryptoBinding", out requireCryptoBinding))
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.requireCryptBind"),
            CreateEnabledItem(requireCryptoBinding));
        }

        var EnableQuarantinChecks = string.Empty;
        if (TryReadElement("EnableQuarantineChecks", out EnableQuarantinChecks))
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.enableQuarantine"),
            CreateEnabledItem(EnableQuarantinChecks));
        }

        string EnableIdentityPrivacy;
        if (TryReadElement("EnableIdentityPrivacy", out EnableIdentityPrivacy))
        {
          eapKvps.Add(
            utils.GetResourceString(
              $"{NsWLanSvc}.OneX.EapConfig.identityPrivacy"),
            CreateEnabledItem(EnableIdentityPrivacy));

          string anonymousUserName;
          // AnonymousUserName is read only when identity privacy is exactly "true".
          if (EnableIdentityPrivacy.Equals("true") &&
              TryReadElement("AnonymousUserName", out anonymousUserName))
          {
            eapKvps.Add(
              utils.GetResourceString(
                $"{NsWLanSvc}.OneX.EapConfig.anonymousUserName"),
              anonymousUserName);
          }
        }
      }

      string innerEapOptionl;
      // By this point xmlElem is back on eapConfig for every type, so the Eap search covers the
      // whole config. InnerEapOptional only gates the search; its value is not used.
      if (TryReadElement("InnerEapOptional", out innerEapOptionl))
      {
        XmlNodeList xmlNodeList = xmlElem.GetElementsByTagName("Eap");

        if (xmlNodeList.Count > 1)
        {
          // Index 1 is the second Eap descendant in document order. The recursion treats it as a
          // fresh config and returns null if its Type is not numeric.
          XmlElement? innerEapConfig = (XmlElement)xmlNodeList[1];

          if (innerEapConfig != null)
          {
            var innerName = utils.GetResourceString(
              $"{NsWLanSvc}.TableTitles.InnerEapConfig");
            eapKvps.Add(innerName, ConvertOneXEapInfo(innerEapConfig));
          }
        }
      }
    }

    return expando;

    // Reads from whatever xmlElem currently points to. Returns the InnerXml of the first matching
    // descendant, child markup included, and false only when no such element exists.
    bool TryReadElement(string tag, out string value)
    {
      var nodeList = xmlElem.GetElementsByTagName(tag);
      value = nodeList.Count > 0 ? nodeList[0].InnerXml : null!;
      return value != null;
    }

    // Convert.ToBoolean accepts true or false in any case, with surrounding whitespace, and maps
    // null to false. It throws FormatException for any other text, which propagates out of this
    // method.
    policyState CreateEnabledItem(string value)
    {
      return Convert.ToBoolean(value, CultureInfo.InvariantCulture)
        ? policyState.Enabled
        : policyState.Disabled;
    }
  }
}
