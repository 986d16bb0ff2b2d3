using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using Cyverex.PolicyManager.Common.Security;

namespace AAWebUI.Models
{
  // The portal's models that its controllers and security helpers use (their files are not in the sources); written
  // from their callers: the members they read and set.

  /// <summary>How a portal user signed in (stored as a number in the last-login cookie).</summary>
  public enum AuthenticationFlow
  {
    ExplicitCredentials,
    WindowsIntegrated,
    Office365,
    Okta
  }

  /// <summary>The signed-in user, kept as JSON in the forms ticket's user data.</summary>
  public class UserInfo
  {
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Domain { get; set; }
    public string LoginId { get; set; }
    public string DisplayName { get; set; }
    public AuthenticationFlow AuthType { get; set; }
  }

  /// <summary>The request's principal with the portal user it was made from.</summary>
  public class CustomPrincipal : ClaimsPrincipal
  {
    public CustomPrincipal(IIdentity identity) : base(identity)
    {
    }

    public UserInfo User { get; set; }
  }

  /// <summary>A signed-in user's cached password and principal, keyed by the user's id.</summary>
  public class PwdInfo
  {
    public DateTime Issued { get; set; }
    public SecureString Pwd { get; set; }
    public UserInfo UserInfoData { get; set; }
    public AdminPrincipal AdminPrincipal { get; set; }
  }

  /// <summary>The sign-in form.</summary>
  public class LoginModel
  {
    public string UserName { get; set; }
    public string Password { get; set; }
    public int RememberMe { get; set; }
    public string Redirect { get; set; }
    public bool ChangePasswordNextLogon { get; set; }
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
  }

  /// <summary>A self-service action posted with the sign-in form.</summary>
  public class SelfServiceData
  {
    public string CommandId { get; set; }
    public string SelectedIds { get; set; }
    public bool ValidateData { get; set; }
    public bool GetAdditionalProperties { get; set; }
    public string SpecifiedParameters { get; set; }
  }

  /// <summary>A web query's search.</summary>
  public class SearchParams
  {
    public string ExtId { get; set; }
    public string CommandId { get; set; }
    public string SearchText { get; set; }
    public string MaxResult { get; set; }
    public string ViewID { get; set; }
    public string GCManagedViewID { get; set; }
    public string SelectedIds { get; set; }
    public string Tag { get; set; }
    public string SelectedSearchScope { get; set; }
    public string AdditionalReadProperties { get; set; }
    public string TargetFormPropertyId { get; set; }
    public string TargetFormActionCommandId { get; set; }
    public string ProhibitedSearchScopes { get; set; }
    public string AdditionalColumns { get; set; }
    public string SearchByDn { get; set; }
    public string SpecifiedParameters { get; set; }
  }

  /// <summary>A web action's run.</summary>
  public class ExecuteParams
  {
    public string CommandId { get; set; }
    public string SelectedIds { get; set; }
    public bool ValidateData { get; set; }
    public bool GetAdditionalProperties { get; set; }
    public string Operation { get; set; }
    public string SpecifiedParameters { get; set; }
    public string Tag { get; set; }
    public string ViewID { get; set; }
    public string GCManagedViewID { get; set; }
  }

  /// <summary>The asynchronous operations to check, by id.</summary>
  public class CheckAsyncParams
  {
    public string AsyncIds { get; set; }
  }

  /// <summary>An object's change history.</summary>
  public class ChangeHistroyParams
  {
    public string SelectedIds { get; set; }
    public bool UserActivity { get; set; }
  }

  /// <summary>A report to download or open.</summary>
  public class DownloadReportParams
  {
    public string SelectedIds { get; set; }
    public bool IsRHReport { get; set; }
    public bool AsFile { get; set; }
  }

  /// <summary>A results grid column from the configuration.</summary>
  public class WebColumnInfo
  {
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public bool Visible { get; set; }
    public string Width { get; set; }
  }

  /// <summary>A results grid column as the page's grid reads it.</summary>
  public class ActionColumnDef
  {
    public string name { get; set; }
    public string field { get; set; }
    public string displayName { get; set; }
    public string width { get; set; }
    public bool visible { get; set; }
  }

  // What the quick-search page reads (serialized to JSON for the page's script): the member names are the page's.

  /// <summary>A web query as the page lists it, with the keys of its form, schema and dialog options.</summary>
  public class QueryRuleDef
  {
    public string id { get; set; }
    public string commandId { get; set; }
    public string name { get; set; }
    public string description { get; set; }
    public List<string> commands { get; set; }
    public string auId { get; set; }
    public string idfield { get; set; }
    public List<ActionColumnDef> columnsdef { get; set; }
    public List<FilterAdditionalInfo> filterconfiginfo { get; set; }
    public bool pickerRule { get; set; }
    public string previewcolumns { get; set; }
    public string label { get; set; }
    public string formopt { get; set; }
    public string schemadef { get; set; }
    public string formdef { get; set; }
    public string althelp { get; set; }
    public string icondef { get; set; }
    public string scopedn { get; set; }
    public string parentId { get; set; }
    public bool? a { get; set; }
    public bool isPubl { get; set; }
  }

  /// <summary>A custom attribute filter of a web query: the field, the attribute tag and its label.</summary>
  public class FilterAdditionalInfo
  {
    public string field { get; set; }
    public string tag { get; set; }
    public string customlabel { get; set; }
  }

  /// <summary>A web action as the page lists it.</summary>
  public class ActionCommandDef
  {
    public string id { get; set; }
    public string name { get; set; }
    public string description { get; set; }
    public string expressiondef { get; set; }
    public string visexpressiondef { get; set; }
    public string templdef { get; set; }
    public string schemadef { get; set; }
    public string formopt { get; set; }
    public string formdef { get; set; }
    public List<string> hiddenprop { get; set; }
    public List<string> readonlyprop { get; set; }
    public List<string> requiredprop { get; set; }
    public List<string> minLength { get; set; }
    public List<string> maxLength { get; set; }
    public string althelp { get; set; }
    public string parentId { get; set; }
  }

  /// <summary>A license optimization model.</summary>
  public class LicenseOptModelRuleDef
  {
    public string id { get; set; }
    public string name { get; set; }
  }

  /// <summary>A point of a dashboard time-saving series.</summary>
  public class DashboardTimeSaveDataHolder
  {
    public string time { get; set; }
    public string value { get; set; }
  }

  /// <summary>A country of the phone number picker: its name and "alpha-2_code".</summary>
  public class CountryInfoHolder
  {
    public string name { get; set; }
    public string value { get; set; }
  }

  /// <summary>A change of the user's recent change history.</summary>
  public class ChangeHistoryUserRecords
  {
    public long Id { get; set; }
    public string Action { get; set; }
    public string When { get; set; }
    public string What { get; set; }
  }

  /// <summary>The answer to a web action, a self-service command or an asynchronous operation's check.</summary>
  public class StandardOperationResult
  {
    public string ErrorString { get; set; }
    public string MessageString { get; set; }
    public string AsyncId { get; set; }
    public string Results { get; set; }
    public string Approval { get; set; }
  }

  /// <summary>A web query's results: Data holds "[]" until the controller puts the results' JSON in its place.</summary>
  public class QueryResultsWrapper
  {
    public string Data { get; set; }
    public AjaxOperationResult AjaxOperationResult { get; set; }
  }

  /// <summary>Whether a call from the page failed, and why.</summary>
  public class AjaxOperationResult
  {
    public bool error { get; set; }
    public string errormessage { get; set; }
  }

  /// <summary>A step of a command's run as its JSON result lists it (a failed "Validate" step carries the error).</summary>
  public class VlidationDataInfo
  {
    public string Operation { get; set; }
    public string Status { get; set; }
    public string Error { get; set; }
  }
}
