/*
 * Reads certificate auto-enrollment options from the input object and turns them into a
 * `gpoAutoEnrollmentSettings` model. Three switches come from a nested "Options" object and two
 * from the input itself. Those four switches are folded into one AEPolicy bit field. Registry
 * entries under the auto-enrollment key are then added only for values that carry something, and
 * the model also keeps each switch as a policy state.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class AutoEnrollmentSettingsConverter : GpoSettingConverterBase
{
    internal const string AutoEnrollmentKeyPath = @"Software\Policies\Microsoft\Cryptography\AutoEnrollment";
    internal const string AEPolicyValueName = "AEPolicy";
    internal const string OfflineExpirationPercentValueName = "OfflineExpirationPercent";
    internal const string OfflineExpirationStoreNames = "OfflineExpirationStoreNames";

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        #region Get the input

        // "RenewUpdateRevoke" and "UpdateTemplates" are read from this nested object, not from
        // `input`.
        var options = GetObject(input, "Options", null);
        var renewUpdateRevoke = Get<bool>(options, "RenewUpdateRevoke", false);
        var updateTemplates = Get<bool>(options, "UpdateTemplates", false);
        var enrollCertificatesAutomatically = Get<bool>(input, "EnrollCertificatesAutomatically", false);
        var expiryNotification = Get<bool>(input, "ExpiryNotification", false);
        // The percent and the store names are nullable, so that an absent value can be told apart
        // from zero or an empty string.
        var notifyPercent = GetRegUInt32Setting(input, "NotifyPercent");
        var notifyStoreNames = Get<string?>(input, "NotifyStoreNames", null);

        #endregion

        #region Convert

        // "AEPolicy"
        int aePolicy = 0
            | (renewUpdateRevoke ? 0b00000110 : 0) //6
            | (updateTemplates ? 0b00000001 : 0) //1
            | (enrollCertificatesAutomatically ? 0 : 0b1000000000000000) //32768
            | (expiryNotification ? 0b00100000 : 0) //32
            ;

        // Worked example of the bit field above: with automatic enrollment on, renew on and expiry
        // notification on, AEPolicy is 6 | 32 = 38. With automatic enrollment off, bit 32768 is
        // set.
        var registrySettings = new List<gpoRegistrySetting>();

        // AEPolicy is zero only when automatic enrollment is on and the other three switches are
        // off. In that case no AEPolicy value is written.
        if (aePolicy != 0)
        {
            registrySettings.Add(
                MakeRegistrySetting(AutoEnrollmentKeyPath,
                AEPolicyValueName,
                aePolicy,
                regType.Number,
                context.GPOScope));
        }

        // The offline-expiration percent is written only when the input supplied it, stored as an
        // unsigned number.
        if (notifyPercent is not null)
        {
            registrySettings.Add(
                MakeRegistrySetting(AutoEnrollmentKeyPath,
                OfflineExpirationPercentValueName,
                (uint)notifyPercent.Value,
                regType.Number,
                context.GPOScope));
        }

        if (notifyStoreNames is not null)
        {
            registrySettings.Add(
                MakeRegistrySetting(AutoEnrollmentKeyPath,
                OfflineExpirationStoreNames,
                notifyStoreNames,
                regType.String,
                context.GPOScope));
        }

        #endregion

        gpoAutoEnrollmentSettings policy = new()
        {
            enrollCertificatesAutomatically = ConvertToPolicyState(enrollCertificatesAutomatically),
            renewUpdateRevoke = ConvertToPolicyState(renewUpdateRevoke),
            updateTemplates = ConvertToPolicyState(updateTemplates),
            expiryNotification = ConvertToPolicyState(expiryNotification),
            notifyPercent = notifyPercent,
            notifyStoreNames = notifyStoreNames,
            registrySettings = registrySettings.ToArray(),
            name = ResPath.Properties,
            path = string.Join("/", context.Path, ResPath.AutoEnrollmentSettings)
        };

        return policy;
    }
}
