/*
 * Supplies license links: a fixed sales page, and an activation link that the portal formatter
 * builds from the "Activate" wizard action name.
 */
namespace Cyverex.ServiceManager.Licensing
{
  using Cyverex.ServiceManager.Licensing.Contracts.Services;
  using Cyverex.ServiceManager.Schema.Contracts.Models;
  using Cyverex.ServiceManager.Service.Contracts;

  public class LicenseUrls : ILicenseUrls
  {
    private readonly IPortalUriFormatter alertFormatter;

    public LicenseUrls(IPortalUriFormatter alertFormatter)
    {
      this.alertFormatter = alertFormatter;
    }

    public webLink SalesLink => new () { url = "https://vendor.example/get-a-license" };

    public string ActivationForm => "Activate";

    /// <summary>
    /// Each read builds a new link through the formatter.
    /// </summary>
    public webLink Activation => new () { url = this.alertFormatter.FormatWizardActionUrl(this.ActivationForm) };
  }

}
