using Cyverex.ServiceManager.Licensing.Contracts;
using Cyverex.ServiceManager.Licensing.Extensions;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Licensing;

public class LicensingTests
{
    [Fact]
    public void LicenceVerifier_CannotBeBuiltWithoutTheSigningKeyTheProductShips()
    {
        // the DSA public key resource is not in the repository, so the licence utility that checks
        // signatures and trial hashes refuses to start and no licence file can be verified
        using var provider = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(LicensingTests)))
            .AddLicensingServices(new ConfigurationBuilder().Build())
            .BuildServiceProvider();

        Assert.ThrowsAny<Exception>(() => provider.GetRequiredService<ILicenseUtility>());
    }

    [Fact]
    public void ProductState_IsValidOnlyWhenLicensedOrAnUnexpiredPreActivation()
    {
        Assert.True(new ProductLicenseInfo { State = productState.valid, LicenseStatus = subscriptionStatus.expired }.IsValidProductState);
        Assert.False(new ProductLicenseInfo { State = productState.notLicensed }.IsValidProductState);
        Assert.False(new ProductLicenseInfo { State = productState.restricted, LicenseStatus = subscriptionStatus.overused }.IsValidProductState);
        Assert.False(new ProductLicenseInfo { State = productState.invalid, LicenseStatus = subscriptionStatus.active }.IsValidProductState);
        Assert.True(new ProductLicenseInfo { State = productState.invalid, LicenseStatus = subscriptionStatus.limitation }.IsValidProductState);
        Assert.True(new ProductLicenseInfo { State = productState.preActivated, LicenseStatus = subscriptionStatus.active }.IsValidProductState);
        Assert.False(new ProductLicenseInfo { State = productState.preActivated, LicenseStatus = subscriptionStatus.expired }.IsValidProductState);
    }
}
