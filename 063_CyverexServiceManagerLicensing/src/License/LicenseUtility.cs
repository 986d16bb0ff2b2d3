/*
 * Builds, serializes and validates license records, then turns the validation outcome into a
 * subscription status and display messages. Trial and freeware records are created here and
 * stamped with an MD5 of the canonical string from GetHashData. Other records are checked against
 * a DSA signature in Key, using a public key read from an embedded resource when the utility is
 * constructed. CheckLicense runs CheckIntegrity (hash or signature, expiry, version, seat counts)
 * and then GetLicenseMessages, which maps the resulting flags to a status and localized text. Both
 * the MD5 stamp and the DSA check hash the same GetHashData string, so changing its layout makes
 * existing licenses fail verification.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Cyverex.ServiceManager.Licensing.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Exceptions;
using Cyverex.ServiceManager.Licensing.Extensions;
using Cyverex.ServiceManager.Resources;
using log4net;
using MoreLinq;

namespace Cyverex.ServiceManager.Licensing.License
{
    internal class LicenseUtility : ILicenseUtility
    {
        /// <summary>
        /// CreateTrial and UpdateTrial both add this many days, so changing it also shifts the
        /// expiry of any trial that UpdateTrial recomputes.
        /// </summary>
        private const int TrialDays = 26;
        /// <summary>
        /// Expiration and IssuedOn are stored as strings in this format, and those strings go
        /// verbatim into the hash input.
        /// </summary>
        private const string dateFormat = "yyyy-MM-dd";
        private readonly ILog logger;
        /// <summary>
        /// Its major part stamps new trial and freeware versions as "N.*", and CompareVersions
        /// checks license versions against its major and minor parts.
        /// </summary>
        private readonly FileVersionInfo version;
        /// <summary>
        /// Holds only the public key, so this class can verify signatures but cannot produce them.
        /// </summary>
        private readonly DSAParameters dsaParameters;

        public LicenseUtility(ILog logger)
        {
            this.logger = logger;
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            version = FileVersionInfo.GetVersionInfo(executingAssembly.Location);

            string dsaPublicKey = ResourceUtils.GetResourceAsString(executingAssembly, "DSApublicKey.key");
            // Without the public key resource the parameters stay empty, so CheckHash cannot import
            // them and no signed license verifies.
            if (dsaPublicKey != null)
            {
                var serializer = new XmlSerializer(typeof(DSAParameters));
                using var xTxtReader = new XmlTextReader(new StringReader(dsaPublicKey));
                dsaParameters = (DSAParameters)serializer.Deserialize(xTxtReader);
            }
        }

        /// <summary>
        /// Expiry is local time plus TrialDays, so a trial issued on day D expires on day D+26; a
        /// count of -1 is read by CheckIntegrity as an unlimited seat allowance.
        /// </summary>
        public LicenseData CreateTrial(string productName, string email, string company)
        {
            var data = new LicenseData
            {
                Product = productName,
                Version = $"{version.ProductMajorPart}.*",
                LicType = LicenseType.Trial,
                Expiration = DateTime.Now.AddDays(TrialDays).ToString(dateFormat),
                UsersCount = -1,
                NonHybridUsersCount = -1,
                IssuedOn = DateTime.Now.ToString(dateFormat),
                IssuedTo = email ?? "Trial User",
                Params = new[]
                    {
                        new LicParam { Key = "Company", Value = company ?? "Trial Usage" },
                        new LicParam { Key = "ContactPerson", Value = email ?? "Trial User" }
                    }
            };

            // Hashing comes last because every field except TrialHash feeds GetHashData, so any
            // later field change needs a fresh hash, as UpdateTrial does.
            data.TrialHash = ComputeHash(data);
            return data;
        }

        /// <summary>
        /// Expiration is left null, and CheckIntegrity does not check expiry for freeware anyway.
        /// </summary>
        public LicenseData CreateFreeware(string productName, string email, string company)
        {
            var data = new LicenseData
            {
                Product = productName,
                Version = $"{version.ProductMajorPart}.*",
                LicType = LicenseType.Freeware,
                Expiration = null,
                UsersCount = -1,
                NonHybridUsersCount = -1,
                IssuedOn = DateTime.Now.ToString(dateFormat),
                IssuedTo = email ?? "Freeware User",
                Params = new[]
                {
                    new LicParam { Key = "Company", Value = company ?? "Freeware Usage" },
                    new LicParam { Key = "ContactPerson", Value = email ?? "Freeware User" }
                }
            };

            data.TrialHash = ComputeHash(data);
            return data;
        }

        /// <summary>
        /// Expiry is recomputed from IssuedOn rather than from now, so repeated calls never extend
        /// a trial; returns false and leaves the record untouched for non-trials or an unparsable
        /// IssuedOn.
        /// </summary>
        public bool UpdateTrial(LicenseData licenseData)
        {
            if (licenseData.LicType == LicenseType.Trial && licenseData.TryGetIssuedTime(out DateTime issuedOn))
            {
                licenseData.Expiration = (issuedOn + TimeSpan.FromDays(TrialDays)).ToString(dateFormat);
                // Re-hashing is required because Expiration is part of the hash input; without it
                // CheckHash would reject the updated trial.
                licenseData.TrialHash = ComputeHash(licenseData);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only this path passes seat counts, so only it fills the overuse flags and the status
        /// messages.
        /// </summary>
        public LicenseCheckResult CheckLicense(LicenseData lic, int currentHybridCount, int currentNonHybridCount)
        {
            LicenseCheckResult result = CheckIntegrity(lic, currentHybridCount, currentNonHybridCount);
            GetLicenseMessages(result);
            return result;
        }

        public LicenseCheckResult CheckIntegrity(LicenseData lic)
        {
            return CheckIntegrity(lic, null, null);
        }

        /// <summary>
        /// Produces the exact string that is MD5-hashed or DSA-verified, so its field order and
        /// formatting must match the string that was hashed or signed when the license was issued.
        /// </summary>
        public string GetHashData(LicenseData data)
        {
            // Records whose product name starts with either of these two prefixes use the full
            // layout; all other records use the short layout below.
            if (!string.IsNullOrWhiteSpace(data.Product) && (data.Product.StartsWith("Daltator Guardian |") ||
                data.Product.StartsWith("Daltator |")))
            {
                var sb = new StringBuilder();
                sb.Append(data.Product);
                sb.Append(data.Version);
                sb.Append(data.LicType.ToString());
                // Counts are written with the invariant culture so the string does not depend on
                // the machine's regional settings.
                sb.Append(data.UsersCount.ToString(CultureInfo.InvariantCulture));
                // The "!" separators keep the two counts apart, so UsersCount 1 with
                // NonHybridUsersCount 23 ("1!23!") differs from 12 with 3 ("12!3!").
                sb.Append("!");
                sb.Append(data.NonHybridUsersCount.ToString(CultureInfo.InvariantCulture));
                sb.Append("!");
                sb.Append(data.Expiration);
                sb.Append(data.IssuedOn);
                sb.Append(data.IssuedTo);
                sb.Append(data.DesignMode.ToString(CultureInfo.InvariantCulture));
                if (data.Params?.Any() == true)
                {
                    // Params are appended in array order as key then value, so reordering them
                    // changes the hash.
                    data.Params.ForEach(p => sb.Append($"{p.Key}{p.Value}"));
                }

                return sb.ToString();
            }

            // The short layout covers only Version, LicType, UsersCount, Expiration, Product and
            // IssuedTo, in that order.
            string raw = $"{data.Version}{data.LicType}{data.UsersCount.ToString(CultureInfo.InvariantCulture)}{data.Expiration}{data.Product}{data.IssuedTo}"; 
            // Only the first 70 characters count; a 95-character string is cut to 70, so text past
            // that point does not affect the hash.
            return raw[..Math.Min(raw.Length, 70)];
        }

        public string Serialize(LicenseData licenseData)
        {
            var xser = new XmlSerializer(typeof(LicenseData));
            var sb = new StringBuilder();
            // The declaration is written by hand and the writer told to omit its own, so the
            // header always says utf-8 even though the XML is written into an in-memory string.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var writerSettings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };

            using XmlWriter writer = XmlWriter.Create(sb, writerSettings);
            xser.Serialize(writer, licenseData);
            return sb.ToString();
        }


        /// <summary>
        /// Any parse failure is logged with its cause and rethrown as LicenseBadFormatException, so
        /// callers see one exception type for every malformed input.
        /// </summary>
        public LicenseData Deserialize(string data)
        {
            try
            {
                var xser = new XmlSerializer(typeof(LicenseData));
                using var xTxtReader = new XmlTextReader(new StringReader(data));
                return (LicenseData)xser.Deserialize(xTxtReader);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to read license data.", e);
                throw new LicenseBadFormatException();
            }
        }

        /// <summary>
        /// Checks run in order: hash or signature first, and an invalid record returns at once with
        /// only IsValid, IsFreeWareMode and License set.
        /// </summary>
        private LicenseCheckResult CheckIntegrity(LicenseData lic, int? currentHybridCount, int? currentNonHybridCount)
        {
            var result = new LicenseCheckResult
            {
                IsValid = CheckHash(lic),
                IsFreeWareMode = lic?.LicType == LicenseType.Freeware,
                License = lic
            };

            if (!result.IsValid)
            {
                return result;
            }

            // Perpetual and freeware records skip the expiry check, as does any record whose
            // expiration is missing or unparsable.
            if (lic.Expiration != null && lic.LicType != LicenseType.Perpetual && !result.IsFreeWareMode && lic.TryGetExpirationTime(out DateTime expiration))
            {
                TimeSpan span = expiration - DateTime.UtcNow;
                result.Expired = span < TimeSpan.Zero;
                // An expired license drops to freeware mode rather than being blocked.
                result.IsFreeWareMode = result.Expired;
                if (!result.Expired)
                {
                    // Rounded to whole days, so 9.6 days left gives 10 and 14.4 gives 14, which
                    // matters for the 15-day warning in GetLicenseMessages.
                    result.DaysBeforeExpiration = (int)Math.Round(span.TotalDays);
                }
            }

            // Trials and time-limited licenses skip the version check; for every other type a
            // version mismatch turns on freeware mode.
            if (lic.LicType != LicenseType.TimeLimited && lic.LicType != LicenseType.Trial && !CompareVersions(lic.Version))
            {
                result.IsFreeWareMode = true;
            }

            if (currentHybridCount != null && currentNonHybridCount != null)
            {
                // A limit of -1 means unlimited, so it never counts as exceeded.
                result.HybridCountExceeded = lic.UsersCount != -1 && currentHybridCount > lic.UsersCount;
                result.HybridAccountsCount = currentHybridCount.Value;
                result.NonHybridCountExceeded = lic.NonHybridUsersCount != -1 && currentNonHybridCount > lic.NonHybridUsersCount;
                // When only non-hybrid seats are over their limit, they may use spare hybrid
                // seats: with UsersCount 10, NonHybridUsersCount 5, 6 hybrid and 8 non-hybrid in
                // use, 8 > 5 exceeds, but the pooled allowance is 10 + 5 - 6 = 9 and 8 <= 9, so
                // the flag is cleared.
                if (result.NonHybridCountExceeded && !result.HybridCountExceeded)
                {
                    result.NonHybridCountExceeded = lic.UsersCount != -1 && currentNonHybridCount > lic.UsersCount + lic.NonHybridUsersCount - currentHybridCount;
                }
                result.NonHybridAccountsCount = currentNonHybridCount.Value;
            }

            return result;
        }

        /// <summary>
        /// "N.*" matches any minor version of the running major, "N.M" needs an exact match, and
        /// any other shape fails; with the product at 4.2, "4.*" and "4.2" pass while "4.1", "3.*"
        /// and "4" fail.
        /// </summary>
        private bool CompareVersions(string licenseVersionText)
        {
            var licenceVersion = licenseVersionText.Split('.');
            if (licenceVersion.Length != 2)
            {
                return false;
            }

            if (!int.TryParse(licenceVersion[0], out int licenceMajorVersion) || licenceMajorVersion != version.ProductMajorPart)
            {
                return false;
            }

            if (licenceVersion[1] == "*")
            {
                return true;
            }

            return int.TryParse(licenceVersion[1], out int licenceMinorVersion) && licenceMinorVersion == version.ProductMinorPart;
        }

        /// <summary>
        /// The branches are tried in order and the first match wins: invalid, then expired, then
        /// trial, perpetual, time-limited, freeware, and any other type as an error.
        /// </summary>
        private void GetLicenseMessages(LicenseCheckResult result)
        {
            var type = result.License.LicType;

            if (!result.IsValid)
            {
                result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.error;
                result.LicenseMessage = Errors.License_InvalidLicenseFile;
                result.LicenseAlert = Errors.License_SubscriptionError;
            }
            else if (result.Expired && type != LicenseType.Perpetual)
            {
                if (type == LicenseType.TimeLimited)
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.expired;
                    result.LicenseMessage = Errors.License_ProductSubscriptionHasExpired;
                    result.LicenseAlert = Errors.License_ProductSubscriptionHasExpired;
                }
                else
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.expired;
                    result.LicenseMessage = Errors.License_ProductTrialHasExpired;
                    result.LicenseAlert = Errors.License_ProductTrialHasExpired;
                }
            }
            else if (!result.Expired && type == LicenseType.Trial)
            {
                // Fewer than 15 days left raises an alert as well as a message; at 15 or more the
                // trial is active with a message but no alert.
                if (result.DaysBeforeExpiration < 15)
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.attentionNeeded;
                    result.LicenseMessage = string.Format(Messages.License_ProductTrialIsAboutToExpireInXdays, result.DaysBeforeExpiration);
                    result.LicenseAlert = string.Format(Messages.License_ProductTrialIsAboutToExpireInXdays, result.DaysBeforeExpiration);
                }
                else
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.active;
                    result.LicenseMessage = string.Format(Messages.License_ProductTrialIsAboutToExpireInXdays, result.DaysBeforeExpiration);
                }
            }
            else if (type == LicenseType.Perpetual)
            {
                if (result.HybridCountExceeded || result.NonHybridCountExceeded)
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.overused;
                    result.LicenseMessage = Errors.License_LicenseCountExceeded;
                    result.LicenseAlert = Errors.License_LicenseOverusedTthereAreMoreObjects;
                }
                else
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.active;
                }
            }
            else if (type == LicenseType.TimeLimited)
            {
                // The near-expiry check comes before the overuse check, so a time-limited license
                // with under 15 days left reports attentionNeeded even when its seats are
                // exceeded.
                if (result.DaysBeforeExpiration < 15)
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.attentionNeeded;
                    result.LicenseMessage = string.Format(Messages.License_ProductSubscriptionIsAboutToExpireInXdays, result.DaysBeforeExpiration);
                    result.LicenseAlert = string.Format(Messages.License_ProductSubscriptionIsAboutToExpireInXdays, result.DaysBeforeExpiration);
                }
                else if (!result.Expired && (result.HybridCountExceeded || result.NonHybridCountExceeded))
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.overused;
                    result.LicenseMessage = Errors.License_LicenseCountExceeded;
                    result.LicenseAlert = Errors.License_LicenseOverusedTthereAreMoreObjects;
                }
                else
                {
                    result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.active;
                    result.LicenseMessage = string.Format(Messages.License_SubscriptionWillExpireInXdays, result.DaysBeforeExpiration);
                }
            }
            else if (type == LicenseType.Freeware)
            {
                result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.active;
            }
            else
            {
                result.SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.error;
                result.LicenseMessage = Errors.License_InvalidLicenseFile;
                result.LicenseAlert = Errors.License_SubscriptionError;
            }

            // Turns the chosen status into its display label; if a branch above set no status, no
            // label is set here.
            switch (result.SubscriptionStatus)
            {
                case Schema.Contracts.Models.Licensing.subscriptionStatus.active:
                    result.StatusMessage = Messages.License_SubscriptionStatus_active;
                    break;
                case Schema.Contracts.Models.Licensing.subscriptionStatus.attentionNeeded:
                    result.StatusMessage = Messages.License_SubscriptionStatus_attentionNeeded;
                    break;
                case Schema.Contracts.Models.Licensing.subscriptionStatus.deactivated:
                    result.StatusMessage = Messages.License_SubscriptionStatus_deactivated;
                    break;
                case Schema.Contracts.Models.Licensing.subscriptionStatus.error:
                    result.StatusMessage = Messages.License_SubscriptionStatus_error;
                    break;
                case Schema.Contracts.Models.Licensing.subscriptionStatus.expired:
                    result.StatusMessage = Messages.License_SubscriptionStatus_expired;
                    break;
                case Schema.Contracts.Models.Licensing.subscriptionStatus.overused:
                    result.StatusMessage = Messages.License_SubscriptionStatus_overused;
                    break;
            }
        }

        private bool CheckHash(LicenseData ld)
        {
            if (ld == null)
            {
                return false;
            }

            try
            {
                // Trial and freeware records that carry a TrialHash are checked by recomputing the
                // MD5; all others, including a trial without a hash, must carry a DSA signature in
                // Key over the same string.
                if (ld.TrialHash != null && (ld.LicType == LicenseType.Trial || ld.LicType == LicenseType.Freeware))
                {
                    return ComputeHash(ld).SequenceEqual(ld.TrialHash);
                }

                // The 1024-bit size only sets up the provider; ImportParameters then replaces its
                // key with the loaded public key.
                using var dsa = new DSACryptoServiceProvider(1024);
                dsa.ImportParameters(dsaParameters);
                return dsa.VerifyData(Encoding.ASCII.GetBytes(GetHashData(ld)), ld.Key);
            }
            catch (Exception e)
            {
                // Any failure during verification, such as missing key parameters or a null
                // signature, is logged and the license treated as invalid.
                logger.Warn("Failed to check license", e);
            }

            return false;
        }
        /// <summary>
        /// Characters outside ASCII are encoded as '?' before hashing, so the hash sees only that
        /// replacement and not the original character.
        /// </summary>
        private byte[] ComputeHash(LicenseData data)
        {
            return MD5.HashData(Encoding.ASCII.GetBytes(GetHashData(data)));
        }

    }
}
