/*
 * Turns serialized license text into subscription records and back. Allocate, AllocateTrial and
 * AllocateFreeware all end in Decode, which maps a deserialized LicenseData plus its original text
 * into a subscription. Allocate first requires Verify to report an integrity-valid license of a
 * known product. Read decodes the license and then attaches the result of a usage check against
 * hybrid and non-hybrid counts, turning failures into an error status instead of throwing.
 * GetContacts recovers email and company, falling back to parsing the parameters in the stored
 * license text.
 */
#nullable disable
namespace Cyverex.ServiceManager.Licensing
{
  using Cyverex.ServiceManager.Common.Contracts;
  using Cyverex.ServiceManager.Licensing.Contracts;
  using Cyverex.ServiceManager.Licensing.Contracts.Services;
  using Cyverex.ServiceManager.Licensing.Extensions;
  using Cyverex.ServiceManager.Licensing.License;
  using Cyverex.ServiceManager.Licensing.Models;
  using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
  using log4net;
  using System;
  using System.Linq;
  using Resources = Cyverex.ServiceManager.Resources;

  public class LicenseReader : ILicenseReader
  {
    private readonly ILog logger;
    private readonly ISubscriptionService subscriptionService;
    private readonly ILicenseUtility licenseUtility;
    
    /// <summary>
    /// Exact parameter keys looked up in the license data, and also matched as untranslated names
    /// in LicenseAdditionalParamMatch.
    /// </summary>
    private const string ContactEmail = "ContactEmail";
    private const string Company = "Company";

    public LicenseReader(
      ILog logger, 
      ILicenseUtility licenseUtility,
      ISubscriptionService subscriptionService)
    {
      this.logger = logger;
      this.licenseUtility = licenseUtility;
      this.subscriptionService = subscriptionService;
    }

    /// <summary>
    /// Throws when Verify returns null (unknown product, or the integrity check threw) or an
    /// invalid result; otherwise decodes using the original text, so the subscription keeps the
    /// exact input as licenseData.
    /// </summary>
    public subscription Allocate(string licenseData)
    {
      LicenseData licenseDataDto = this.licenseUtility.Deserialize(licenseData);

      LicenseCheckResult verifyResult = this.Verify(licenseDataDto);

      if (verifyResult == null || !verifyResult.IsValid)
      {
        throw new Exception(Resources.Errors.License_InvalidLicenseFile);
      }

      return this.Decode(licenseData, licenseDataDto);
    }

    /// <summary>
    /// Whether an email is found among the subscription's limits decides the path: with an email,
    /// company also comes from the limits and may be null; without one, contacts are parsed from
    /// the raw licenseData. Returns null when the limits array is null, even if licenseData is set,
    /// or when neither an email nor licenseData exists.
    /// </summary>
    public LicenseContacts GetContacts(subscription subscription)
    {
      if (subscription.licenseLimits == null)
      {
        return null;
      }

      // FirstOrDefault with ?. yields null when no limit has the localized name, so a missing
      // entry never throws.
      string company = subscription.licenseLimits.FirstOrDefault(item => item.name == Resources.Messages.License_AdditionalInfo_Company)?.value;
      string email = subscription.licenseLimits.FirstOrDefault(item => item.name == Resources.Messages.License_AdditionalInfo_ContactEmail)?.value;

      if (email != null)
      {
        return new LicenseContacts
        {
          Email = email,
          Company = company,
        };
      }

      if (subscription.licenseData == null)
      {
        return null;
      }

      return this.ExtractLicensParamsInfo(subscription.licenseData);
    }

    /// <summary>
    /// Never throws: blank input, a null or empty parameter list, or any parsing error all yield an
    /// empty LicenseContacts, so callers always get a non-null result.
    /// </summary>
    private LicenseContacts ExtractLicensParamsInfo(string licenseData)
    {
      LicenseContacts result = new ();
      try
      {
        if (string.IsNullOrWhiteSpace(licenseData))
        {
          return result;
        }

        LicenseData licenseDataDto = this.licenseUtility.Deserialize(licenseData);

        if (licenseDataDto == null || licenseDataDto.Params == null || !licenseDataDto.Params.Any())
        {
          return result;
        }

        // Find returns the first entry with the exact key; trailing whitespace is trimmed from the
        // value but leading whitespace is kept.
        var licEmail = licenseDataDto.Params.ToList().Find(z => z.Key == ContactEmail);

        if (licEmail != null && !string.IsNullOrWhiteSpace(licEmail.Value))
        {
          this.logger.Info($"License email: {licEmail.Value}");
          result.Email = licEmail.Value.TrimEnd();
        }

        var licCompany = licenseDataDto.Params.ToList().Find(z => z.Key == Company);

        if (licCompany != null && !string.IsNullOrWhiteSpace(licCompany.Value))
        {
          this.logger.Info($"License company: {licCompany.Value}");
          result.Company = licCompany.Value.TrimEnd();
        }
      }
      catch(Exception ex)
      {
        this.logger.Warn("License email extract failed.", ex);
        return result;
      }

      return result;
    }

    public subscription AllocateTrial(LicenseContacts contacts)
    {
      // Null contacts pass a null email and company through to the created trial.
      LicenseData licenseData = this.licenseUtility.CreateTrial(ProductId.GuardianEnterprise, contacts?.Email, contacts?.Company);

      // Serializing the freshly created data gives Decode the same text form a stored license has,
      // so the result's licenseData can later be read back.
      return this.Decode(this.licenseUtility.Serialize(licenseData), licenseData);
    }

    public subscription AllocateFreeware(LicenseContacts contacts)
    {
      LicenseData licenseData = this.licenseUtility.CreateFreeware(ProductId.GuardianFreeware, contacts?.Email, contacts?.Company);

      return this.Decode(this.licenseUtility.Serialize(licenseData), licenseData);
    }

    /// <summary>
    /// Returns the input unchanged when UpdateTrial reports failure; otherwise it re-serializes the
    /// same object UpdateTrial was given, so any changes made to it end up in the returned text.
    /// </summary>
    public string ProlongTrial(string licenseData)
    {
      LicenseData license = this.licenseUtility.Deserialize(licenseData);

      bool result = this.licenseUtility.UpdateTrial(license);

      if (result == false)
      {
        this.logger.Info("Unable to update the subscription data");
        return licenseData;
      }

      return this.licenseUtility.Serialize(license);
    }

    public byte[] ReadKey(string licenseData)
    {
      LicenseData licenseDataDto = this.licenseUtility.Deserialize(licenseData);
      return licenseDataDto?.Key;
    }

    /// <summary>
    /// Exceptions are caught. If Decode already succeeded, the partly filled result is returned
    /// without the check's status fields; if the failure came first, a fresh subscription with
    /// error status and the exception text is built.
    /// </summary>
    public subscription Read(string licenseData, long hybridCount, long nonHybridCount)
    {
      subscription result = null;

      try
      {
        LicenseData licenseDataDto = this.licenseUtility.Deserialize(licenseData);
        result = this.Decode(licenseData, licenseDataDto);

        LicenseCheckResult checkResult = this.licenseUtility.CheckLicense(licenseDataDto, (int)hybridCount, (int)nonHybridCount);

        // A null check result still produces a subscription, marked error with empty details and
        // message.
        result.status = checkResult?.SubscriptionStatus ?? subscriptionStatus.error;
        result.statusDetails = checkResult?.StatusMessage;
        result.message = checkResult?.LicenseMessage;

        return result;
      }
      catch (Exception ex)
      {
        this.logger.Warn("License check failed.", ex);

        if (result == null)
        {
          result = new subscription
          {
            status = subscriptionStatus.error,
            statusDetails = Resources.Messages.License_SubscriptionStatus_error,
            message = ex.Message
          };
        }
      }

      return result;
    }

    /// <summary>
    /// Maps the four known parameter keys to display text from resources; any other key, such as a
    /// custom one, passes through unchanged.
    /// </summary>
    private static string LicenseAdditionalParamMatch(string strParam)
    {
      return strParam switch
      {
        "ContactPerson" => Resources.Messages.License_AdditionalInfo_ContactPerson,
        ContactEmail => Resources.Messages.License_AdditionalInfo_ContactEmail,
        Company => Resources.Messages.License_AdditionalInfo_Company,
        "Address" => Resources.Messages.License_AdditionalInfo_Address,
        _ => strParam
      };
    }

    private subscription Decode(string content, LicenseData license)
    {
      var result = new subscription
      {
        name = this.subscriptionService.GetProductName(license.Product),
        licenseLimits = new[]
        {
          new licenseLimit { name = "Hybrid Users", value = license.UsersCount == -1 ? "Unlimited" : license.UsersCount.ToString() },
          new licenseLimit { name = "Non-Hybrid Users", value = license.NonHybridUsersCount == -1 ? "Unlimited" : license.NonHybridUsersCount.ToString() }
        },
        productId = license.Product,
        licenseData = content
      };

      // Order matters: a Trial license type wins even on the freeware product; otherwise a
      // freeware type or the freeware product gives free, and everything else is paid.
      if (license.LicType == LicenseType.Trial)
      {
        result.type = subscriptionType.trial;
      }
      else if (license.LicType == LicenseType.Freeware || (license.Product.Is(ProductId.GuardianFreeware)))
      {
        result.type = subscriptionType.free;
      }
      else
      {
        result.type = subscriptionType.paid;
      }

      // Expiration and issue times stay unset when the license does not carry them.
      if (license.TryGetExpirationTime(out DateTime expirationDate))
      {
        result.expirationDateTime = expirationDate;
      }

      if (license.TryGetIssuedTime(out DateTime issuedDate))
      {
        result.issuedDateTime = issuedDate;
      }

      if (license.Params is not null && license.Params.Any())
      {
        result.licenseParameters = license.Params.Select(item => new licenseParameter { name = LicenseAdditionalParamMatch(item.Key), value = item.Value }).ToArray();
      }

      if (license.IssuedTo != null)
      {
        result.issuedTo = license.IssuedTo;
      }

      // The binary key is stored as Base64 text; a null or empty key array leaves key unset.
      if (license.Key != null && license.Key.Any())
      {
        result.key = Convert.ToBase64String(license.Key);
      }

      return result;
    }

    /// <summary>
    /// Returns null for an unknown product or when the integrity check throws, so Allocate rejects
    /// both cases the same way as an invalid result.
    /// </summary>
    private LicenseCheckResult Verify(LicenseData licenseData)
    {
      LicenseCheckResult checkResult = null;

      // if product is not known this license cannot be used for this product
      if (licenseData != null && !this.subscriptionService.IsKnownProduct(licenseData.Product))
      {
        this.logger.Warn("Unknown license type");
        return null;
      }

      try
      {
        this.logger.Warn("Validating subcription content");

        checkResult = this.licenseUtility.CheckIntegrity(licenseData);
      }
      catch (Exception exception)
      {
        this.logger.Warn("Failed to validate license", exception);
      }

      return checkResult;
    }
  }
}
