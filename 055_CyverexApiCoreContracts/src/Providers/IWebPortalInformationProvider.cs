using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Providers;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IWebPortalInformationProvider
    {
        webPortalSettings GetWebPortalInformation(bool includeLogoImage, bool includeBackgroundImage);
    }
}
