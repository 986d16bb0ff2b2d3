/*
 * Turns a Microsoft 365 access token into the application's principal and user records.
 * AuthMs365User asks the communication manager to resolve the token and converts the result with
 * ToAdminPrincipal. Any failure is written to the response log and then rethrown to the caller.
 * ToUserInfo maps a resolved identity onto a UserInfo marked as an Office365 sign-in. The nested
 * Me class is a JSON shape for a user profile response, and it keeps fields it doesn't map in
 * AdditionalData.
 */
using System;
using System.Collections.Generic;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AAWebUI.Extensions
{
  internal static class Ms365AuthExtensions
  {
    internal static AdminPrincipal AuthMs365User(this System.Web.HttpResponseBase response, string accessToken)
    {
      try
      {
        var comms = CommunicationMgr.GetCommunicationManager(true);
        var secureJson = comms.ResolveM365Identity(accessToken);
        // A null reply from the resolver yields null rather than an exception, so callers must
        // check for it.
        return secureJson?.ToAdminPrincipal();
      }
      catch (Exception e)
      {
        response.AppendToLog($"[AuthMs365User]: {e}");
        throw;
      }
    }

    internal static UserInfo ToUserInfo(this Ms365Identity ms365Identity)
    {
      // Id is a fresh lowercase GUID on every call, so two conversions of the same identity get
      // different Ids; the user principal name serves as both user name and login id.
      var webUserInfo = new UserInfo
      {
        UserName = ms365Identity.UserPrincipalName,
        Domain = null,
        Id = Guid.NewGuid().ToString().ToLower(),
        LoginId = ms365Identity.UserPrincipalName,
        DisplayName = ms365Identity.DisplayName,
        AuthType = AuthenticationFlow.Office365
      };

      return webUserInfo;
    }

    internal class Me
    {
      [JsonProperty("responseHeaders")]
      public Dictionary<string, IEnumerable<string>> ResponseHeaders { get; set; }

      [JsonProperty("statusCode")]
      public string StatusCode { get; set; }

      [JsonProperty("displayName")]
      public string DisplayName { get; set; }

      [JsonProperty("@odata.context")]
      public string ODataContext { get; set; }

      [JsonProperty("onPremisesDistinguishedName")]
      public string OnPremisesDistinguishedName { get; set; }

      [JsonProperty("onPremisesImmutableId")]
      public string OnPremisesImmutableId { get; set; }

      [JsonProperty("onPremisesSecurityIdentifier")]
      public string OnPremisesSecurityIdentifier { get; set; }

      [JsonProperty("onPremisesSyncEnabled")]
      public bool? OnPremisesSyncEnabled { get; set; }

      [JsonProperty("onPremisesUserPrincipalName")]
      public string OnPremisesUserPrincipalName { get; set; }

      [JsonProperty("id")]
      public string Id { get; set; }

      [JsonProperty("userPrincipalName")]
      public string UserPrincipalName { get; set; }

      [JsonExtensionData]
      public Dictionary<string, object> AdditionalData { get; set; }
    }
  }
}
