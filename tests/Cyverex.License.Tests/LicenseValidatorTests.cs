using Cyverex.License;
using Xunit;

namespace Cyverex.License.Tests;

public class LicenseValidatorTests
{
    private const string Product = "Cyverex Policy Manager";

    // A licence file as a customer would apply it.
    private static LicenseData Licence(string product, LicenseType type, string trialHash = null, string key = null) => LicenseData.FromXml($@"<?xml version=""1.0"" encoding=""utf-8""?>
<LicenseData xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <Product>{product}</Product>
  <Version>7.*</Version>
  <LicType>{type}</LicType>
  <Expiration>{DateTime.Now.AddDays(100):yyyy-MM-dd}</Expiration>
  <UsersCount>500</UsersCount>
  <IssuedOn>2026-01-01</IssuedOn>
  <IssuedTo>Example Ltd</IssuedTo>
  {(key == null ? "" : $"<Key>{key}</Key>")}
  {(trialHash == null ? "" : $"<TrialHash>{trialHash}</TrialHash>")}
</LicenseData>");

    [Fact]
    public void Licence_ForAnotherProduct_IsRefused()
    {
        var result = new LicenseValidator().VerifyLicense(Licence("Other Product", LicenseType.Perpetual, key: "AAAA"), 7, Product);

        Assert.False(result.IsValid);
        Assert.True(result.IsFreeWareMode);
    }

    [Fact]
    public void Trial_WhoseHashDoesNotMatchItsFields_IsRefused()
    {
        var result = new LicenseValidator().VerifyLicense(Licence(Product, LicenseType.Trial, trialHash: Convert.ToBase64String(new byte[16])), 7, Product);

        Assert.False(result.IsValid);
        Assert.True(result.IsFreeWareMode);
        Assert.Equal(0, result.DaysBeforeExpire);
    }

    [Fact]
    public void PaidLicence_WithoutAVerifiableSignature_IsRefused()
    {
        var result = new LicenseValidator().VerifyLicense(Licence(Product, LicenseType.TimeLimited, key: Convert.ToBase64String(new byte[40])), 7, Product);

        Assert.False(result.IsValid);
        Assert.True(result.IsFreeWareMode);
    }

    [Fact]
    public void Trial_WithoutItsHash_IsCheckedAsASignedLicenceAndRefused()
    {
        // Only a trial that carries a TrialHash takes the hash check; without one it needs the DSA signature.
        var result = new LicenseValidator().VerifyLicense(Licence(Product, LicenseType.Trial), 7, Product);

        Assert.False(result.IsValid);
        Assert.True(result.IsFreeWareMode);
        Assert.False(result.Expired);
    }
}
