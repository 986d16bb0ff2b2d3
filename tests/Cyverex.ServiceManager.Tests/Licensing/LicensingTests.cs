using Cyverex.ServiceManager.Licensing.Contracts;
using Cyverex.ServiceManager.Licensing.Extensions;
using Cyverex.ServiceManager.Licensing.License;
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
    public void LicenceVerifier_WithoutTheSigningKeyTheProductShips_VerifiesNoSignedLicence()
    {
        // the DSA public key resource is not in the repository, so the licence utility has no key to
        // check signatures against and every signed licence is refused
        using var provider = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(LicensingTests)))
            .AddLicensingServices(new ConfigurationBuilder().Build())
            .BuildServiceProvider();

        var check = provider.GetRequiredService<ILicenseUtility>().CheckIntegrity(
            new LicenseData { Product = "Guardian", LicType = LicenseType.Perpetual, Key = new byte[40] });
        Assert.False(check.IsValid);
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
