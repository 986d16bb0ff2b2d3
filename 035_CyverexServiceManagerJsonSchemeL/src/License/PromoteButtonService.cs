/*
 * Builds an optional promote button from the current subscription type: a trial subscription gets
 * a start-trial button, a free or expired paid one gets a renew button, and any other type gets
 * none. The action annotation for the chosen graph path supplies the button text, icon and
 * confirmation dialog, and a redirect URL in that annotation replaces the default POST call.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.JsonScheme.Logic.License
{
  public class PromoteButtonService : IPromoteButtonService
  {
    private static readonly string LicenseRenewPath = $"{GraphPath.Subscriptions}/cyverex.graph.getRenewLink";
    private static readonly string PromoteButtonId = "promote";
    private static readonly string PromoteTrialPath = $"{GraphPath.Subscriptions}/cyverex.graph.promoteTrial";
    private readonly IActionAnnotationsService actionAnnotationsService;
    private readonly ILicenseCheck licenseCheck;

    public PromoteButtonService(ILicenseCheck licenseCheck, IActionAnnotationsService actionAnnotationsService) {
      EnsureThat.EnsureArg.IsNotNull(licenseCheck, nameof(licenseCheck));
      EnsureThat.EnsureArg.IsNotNull(actionAnnotationsService, nameof(actionAnnotationsService));
      this.licenseCheck = licenseCheck;
      this.actionAnnotationsService = actionAnnotationsService;
    }

    public async Task<Button?> Get() {
      Schema.Contracts.Models.Licensing.subscriptionType? licenseType = await licenseCheck.GetTypeAsync();
      // Because && binds tighter than ||, expiry is checked only for paid subscriptions: free
      // always shows renew, paid shows it only when expired, and other types skip the
      // IsExpiredAsync call.
      bool showRenewButton = licenseType == Schema.Contracts.Models.Licensing.subscriptionType.free || licenseType == Schema.Contracts.Models.Licensing.subscriptionType.paid && await licenseCheck.IsExpiredAsync();
      bool showStartTrial = licenseType == Schema.Contracts.Models.Licensing.subscriptionType.trial;
      // A null type, or any type other than free, paid or trial, yields no button.
      if (!showRenewButton && !showStartTrial) {
        return null;
      }

      var ajaxAction = new AjaxAction
      {
        Method = HttpMethods.POST,
      };
      var annotation = await actionAnnotationsService.GetAsync(showStartTrial ? PromoteTrialPath : LicenseRenewPath);
      // An OkRedirectUrl in the annotation turns the button into a GET to that URL, with no
      // response action attached.
      if (!string.IsNullOrEmpty(annotation.FormInfo.OkRedirectUrl)) {
        ajaxAction.Url = annotation.FormInfo.OkRedirectUrl;
        ajaxAction.Method = HttpMethods.GET;
      }
      else if (showStartTrial) {
        // Trial promotion posts to the API path and reloads the page on a 200 response.
        ajaxAction.Url = SchemeParts.GetApiPath(PromoteTrialPath);
        ajaxAction.AddResponseAction(200, Actions.Reload);
      }
      else {
        // The renew call uses getRenewLink without the cyverex.graph prefix used for the
        // annotation lookup, and on 200 redirects using the bound "url" value.
        ajaxAction.Url = SchemeParts.GetApiPath($"{GraphPath.Subscriptions}/getRenewLink");
        ajaxAction.AddResponseAction(200, BindableActions.Redirect("url"));
      }

      var displayName = annotation.DisplayName;

      ajaxAction.Confirmation = new ConfirmationParameters
      {
        Title = annotation.FormInfo.Title,
        Description = annotation.FormInfo.Description,
        OkText = annotation.FormInfo.OkText,
        CancelText = annotation.FormInfo.CancelText,
      };

      // Theme differs by case: "informational" for the trial button and "medium" for renew.
      return new Button
      {
        Name = PromoteButtonId,
        Text = displayName,
        AjaxAction = ajaxAction,
        Theme = showStartTrial ? "informational" : "medium",
        Icon = new Icon
        {
          IconName = annotation.Icon,
        },
      };
    }
  }
}
