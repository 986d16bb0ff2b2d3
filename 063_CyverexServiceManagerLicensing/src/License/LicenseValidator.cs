/*
 * Builds trial licenses, verifies license data against the product, its version and its signature,
 * and turns the outcome into status messages for display. GetTLicense and UpdateTrial stamp trial
 * data with an MD5 hash of its source string, which CheckSign later compares; other license types
 * are checked with a DSA signature and a public key read from an embedded resource. The two
 * CheckLicense overloads fill a LicenseCheckResult step by step and return early on the first
 * failed check. GetLicenseMessages maps that result to a status, a message and an alert, and
 * LicenseCheckMessages turns the status into its localized state text.
 */
using Cyverex.ServiceManager.Licensing.License;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.ServiceManager.Licensing.License
{
    internal class LicenseValidator
    {
        /// <summary>
        /// Length of a trial in days; it is the default expiry period for new trials and is used
        /// again when UpdateTrial recomputes expiry from the issue date.
        /// </summary>
        private const int TrialDays = 26;
        /// <summary>
        /// Dates are stored as strings in this format and parsed back with the invariant culture,
        /// so every writer and reader of Expiration and IssuedOn must use it.
        /// </summary>
        private const string dateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Builds a trial license for the given product that expires expPeriod days from now, with
        /// unlimited user counts and its hash already set so that CheckSign accepts it.
        /// </summary>
        public static LicenseData GetTLicense(ILog logger, FileVersionInfo prodAsmVer, string productName, string email, string company, int productMajorPart = -1, int expPeriod = TrialDays)
        {
            // Passing -1 takes the major part from the assembly version; for example, major 5
            // gives the version pattern "5.*", which matches any minor version of 5.
            int majPart = productMajorPart == -1 ? prodAsmVer.ProductMajorPart : productMajorPart;

            LicenseData licenseData = new LicenseData()
            {
                Product = productName,
                Version = string.Format("{0}.*", majPart),
                LicType = LicenseType.Trial,
                Expiration = DateTime.Now.AddDays(expPeriod).ToString(dateFormat),
                UsersCount = -1,
                NonHybridUsersCount = -1,
                IssuedOn = DateTime.Now.ToString(dateFormat),
                IssuedTo = email ?? "Trial User",
                Params = new LicParam[]
                {
                    new LicParam(){ Key = "Company", Value = company  ?? "Trial Usage" },
                    new LicParam(){ Key = "ContactPerson", Value = email ?? "Trial User" }
                }
            };

            // The hash is computed after every field is filled, so any later change to the data
            // needs a new hash, as UpdateTrial does.
            licenseData.TrialHash = ComputeHash(licenseData);
            return licenseData;
        }

        /// <summary>
        /// Resets a trial's expiry to the issue date plus TrialDays and rehashes it. It returns
        /// false and leaves the data unchanged for non-trial types, for a missing issue date, or
        /// for an issue date that is not in dateFormat.
        /// </summary>
        public static bool UpdateTrial(LicenseData licenseData)
        {
            DateTime issuedOn;
            if (licenseData.LicType == LicenseType.Trial &&
                licenseData.IssuedOn != null &&
                DateTime.TryParseExact(licenseData.IssuedOn, dateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out issuedOn)
            )
            {
                // A trial therefore expires exactly TrialDays days after its issue date, whatever
                // expiry period it was first given.
                licenseData.Expiration = (issuedOn + TimeSpan.FromDays(TrialDays)).ToString(dateFormat);
                // Rehashed after the change, so that the trial hash comparison in CheckSign is
                // made against the updated data.
                licenseData.TrialHash = ComputeHash(licenseData);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Forwards to the overload that takes only the major version and does no user count
        /// checks.
        /// </summary>
        public static LicenseCheckResult VerifyLicense(LicenseData ld, int majorVersion, string productName)
        {
            return CheckLicense(ld, majorVersion, productName);
        }

        /// <summary>
        /// A trial that carries a hash is checked by recomputing the MD5 hash. Every other license
        /// must carry a DSA signature in Key over the same source string. Any exception raised here
        /// propagates to the caller.
        /// </summary>
        private static bool CheckSign(LicenseData ld)
        {
            if (ld.TrialHash != null && ld.LicType == LicenseType.Trial)
            {
                // Compares the bytes element by element; a hash of a different length, or with any
                // differing byte, fails.
                return (ComputeHash(ld) as IEnumerable<byte>).SequenceEqual(ld.TrialHash);
            }
            else
            {
                string txt = ld.GetSrcHashCode();
                // The source string is encoded as ASCII, the same encoding ComputeHash uses, so
                // any non-ASCII characters become '?' in both checks.
                byte[] orig = Encoding.ASCII.GetBytes(txt);

                DSACryptoServiceProvider dSA = new DSACryptoServiceProvider(1024);
                XmlSerializer x = new XmlSerializer(typeof(DSAParameters));
                DSAParameters par;

                // The public key is an XML-serialized DSAParameters read from the embedded
                // resource; the reader is disposed before the key is imported.
                using (XmlTextReader writter = new XmlTextReader(new StringReader(GetPublickKey())))
                {
                    par = (DSAParameters)x.Deserialize(writter);
                }


                dSA.ImportParameters(par);
                // Returns false when the signature does not match the source string.
                return dSA.VerifyData(orig, ld.Key);
            }
        }

        /// <summary>
        /// MD5 of the ASCII bytes of the license's source string; GetTLicense, UpdateTrial and
        /// CheckSign all rely on this same computation.
        /// </summary>
        private static byte[] ComputeHash(LicenseData data)
        {
            string txt = data.GetSrcHashCode();
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            var origBytes = Encoding.ASCII.GetBytes(txt);
            return md5Hasher.ComputeHash(origBytes, 0, origBytes.Length);
        }

        /// <summary>
        /// Full check that takes live user counts. It compares product, signature, version format,
        /// expiry, version match and user limits, in that order, and returns at the first failure.
        /// The result starts as invalid freeware, so an early return keeps those defaults unless an
        /// earlier step changed them.
        /// </summary>
        public static LicenseCheckResult CheckLicense(LicenseData lic, FileVersionInfo prodAsmVer, string productName, int currentHybridCount, int currentNonHybridCount)
        {
            LicenseCheckResult result = new LicenseCheckResult()
            {
                IsValid = false,
                IsFreeWareMode = true,
                EnfoceShowLicenseDilaog = false,
                License = lic
            };

            if (lic == null)
                return result;

            try
            {
                int prodVer = prodAsmVer.ProductMajorPart;
                int prodMinorVer = prodAsmVer.ProductMinorPart;

                result.License = lic;

                // Case-insensitive product name comparison; a mismatch returns before the
                // signature is checked.
                if (String.Compare(lic.Product, productName, true) != 0)
                {
                    result.IsValid = false;
                    result.IsFreeWareMode = true;
                    return result;
                }

                result.IsValid = CheckSign(lic);

                if (!result.IsValid)
                    return result;

                // Version must be "major.minor", where minor may be "*". Any other number of parts
                // leaves the license valid but in freeware mode.
                string[] vers = lic.Version.Split('.');

                if (vers.Length != 2)
                {
                    result.IsFreeWareMode = true;
                    return result;
                }

                // From here on, a valid license is in freeware mode only for the Freeware type,
                // unless a later step overrides it.
                result.IsFreeWareMode = lic.LicType == LicenseType.Freeware;

                if (lic.Expiration != null && lic.LicType != LicenseType.Perpetual)
                {
                    // ParseExact throws on a badly formatted date, and the catch below turns that
                    // into an invalid result. The date parses to midnight, so a license expires at
                    // the start of its expiration day.
                    var exptDate = DateTime.ParseExact(lic.Expiration, dateFormat, System.Globalization.CultureInfo.InvariantCulture);
                    result.Expired = exptDate <= DateTime.Now && lic.LicType != LicenseType.Perpetual && lic.LicType != LicenseType.Freeware;

                    result.DaysBeforeExpire = 0;
                    if (!result.Expired && lic.LicType != LicenseType.Perpetual && lic.LicType != LicenseType.Freeware)
                    {
                        TimeSpan diff = exptDate - DateTime.Now;
                        // Truncated toward zero: 14.9 days left reports 14.
                        result.DaysBeforeExpire = (int)diff.TotalDays;
                    }
                }
                else
                {
                    result.Expired = false;
                    result.DaysBeforeExpire = 0;
                }

                // Version matching applies to every type except active TimeLimited and Trial
                // licenses; an expired TimeLimited or Trial license must still match.
                if ((lic.LicType != LicenseType.TimeLimited && lic.LicType != LicenseType.Trial) || result.Expired)
                {
                    // Example: version "5.*" matches product 5.3, while "5.2" against 5.3 fails
                    // and forces freeware mode. A non-numeric part throws and ends in the catch.
                    if (Convert.ToInt32(vers[0]) != prodVer ||
                        ((String.Compare(vers[1], "*", StringComparison.OrdinalIgnoreCase) != 0) && Convert.ToInt32(vers[1]) != prodMinorVer))
                    {
                        result.IsFreeWareMode = true;
                        return result;
                    }
                }

                // -1 means unlimited; otherwise, a count above the limit marks it as exceeded.
                result.HybridCountExceeded = lic.UsersCount != -1 && currentHybridCount > lic.UsersCount;
                result.HybridAccountsCount = currentHybridCount;
                result.NonHybridCountExceeded = lic.NonHybridUsersCount != -1 && currentNonHybridCount > lic.NonHybridUsersCount;
                // When only the non-hybrid limit is exceeded, unused hybrid seats count toward
                // non-hybrid users. Example: with limits 10 and 5 and with 7 hybrid and 6
                // non-hybrid users, 6 exceeds 5, but 6 is not above 10 + 5 - 7 = 8, so the flag is
                // cleared. An unlimited hybrid count also clears it.
                if (result.NonHybridCountExceeded && !result.HybridCountExceeded)
                {
                    result.NonHybridCountExceeded = lic.UsersCount != -1 && currentNonHybridCount > (lic.UsersCount + lic.NonHybridUsersCount - currentHybridCount);
                }
                result.NonHybridAccountsCount = currentNonHybridCount;
            }
            catch (Exception)
            {
                // Any exception, such as a bad date, a non-numeric version part or a failed key
                // load, leaves the license invalid and in freeware mode.
                result.IsValid = false;
                result.IsFreeWareMode = true;
            }

            // Applied after the try block, so an expired license ends in freeware mode on every
            // path that reaches here.
            if (result.Expired)
            {
                result.IsFreeWareMode = true;
            }
            return result;
        }

        /// <summary>
        /// Reads the embedded public key as UTF-8 text. If the resource is absent, the null stream
        /// makes the StreamReader constructor throw, and CheckLicense catches that as an invalid
        /// license.
        /// </summary>
        protected static string GetPublickKey()
        {
            string txt = string.Empty;
            using (Stream publicKey = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cyverex.ServiceManager.Licensing.DSApublicKey.key"))
            {
                using (StreamReader sr = new StreamReader(publicKey, Encoding.UTF8))
                {
                    txt = sr.ReadToEnd();
                }
            }
            return txt;
        }

        /// <summary>
        /// Variant that takes only the product major version. It checks the version before expiry
        /// and computes no user counts, so the count fields keep their defaults.
        /// </summary>
        public static LicenseCheckResult CheckLicense(LicenseData lic, int prodAsmVer, string productName)
        {
            LicenseCheckResult result = new LicenseCheckResult()
            {
                IsValid = false,
                IsFreeWareMode = true,
                EnfoceShowLicenseDilaog = false,
                License = lic
            };

            if (lic == null)
                return result;

            try
            {
                int prodVer = prodAsmVer;

                result.License = lic;

                if (String.Compare(lic.Product, productName, true) != 0)
                {
                    result.IsValid = false;
                    result.IsFreeWareMode = true;
                    return result;
                }

                result.IsValid = CheckSign(lic);

                if (!result.IsValid)
                    return result;

                string[] vers = lic.Version.Split('.');

                if (vers.Length != 2)
                {
                    result.IsFreeWareMode = true;
                    return result;
                }

                // For types other than TimeLimited and Trial, the license version must be the
                // product major version followed by "*". For example, "5.*" passes for major 5,
                // but "5.2" forces freeware mode.
                if ((lic.LicType != LicenseType.TimeLimited && lic.LicType != LicenseType.Trial))
                {
                    if (Convert.ToInt32(vers[0]) != prodVer || (String.Compare(vers[1], "*", StringComparison.OrdinalIgnoreCase) != 0))
                    {
                        result.IsFreeWareMode = true;
                        return result;
                    }
                }

                result.IsFreeWareMode = lic.LicType == LicenseType.Freeware;

                if (lic.Expiration != null && lic.LicType != LicenseType.Perpetual)
                {
                    // As in the other overload, a bad date throws into the catch, and expiry falls
                    // at midnight on the given day.
                    var exptDate = DateTime.ParseExact(lic.Expiration, dateFormat, System.Globalization.CultureInfo.InvariantCulture);
                    result.Expired = exptDate <= DateTime.Now && lic.LicType != LicenseType.Perpetual && lic.LicType != LicenseType.Freeware;

                    result.DaysBeforeExpire = 0;
                    if (!result.Expired && lic.LicType != LicenseType.Perpetual && lic.LicType != LicenseType.Freeware)
                    {
                        TimeSpan diff = exptDate - DateTime.Now;
                        result.DaysBeforeExpire = (int)diff.TotalDays;
                    }
                }
                else
                {
                    result.Expired = false;
                    result.DaysBeforeExpire = 0;
                }
            }
            catch (Exception)
            {
                result.IsValid = false;
                result.IsFreeWareMode = true;
            }

            if (result.Expired)
            {
                result.IsFreeWareMode = true;
            }
            return result;
        }

        /// <summary>
        /// Maps a check result to a status, a message and an alert. The branches are tried in this
        /// order: invalid, expired, active trial, perpetual, time-limited; anything else is
        /// reported as an error.
        /// </summary>
        public static LicenseCheckMessages GetLicenseMessages(LicenseCheckResult result)
        {
            if (!result.IsValid)
            {
                return new LicenseCheckMessages
                {
                    SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusError,
                    LicenseMessage = Resources.Errors.License_InvalidLicenseFile,
                    LicenseAlert = Resources.Errors.License_SubscriptionError
                };

            }
            else
            {
                // License is not null here, because CheckLicense returns IsValid false whenever
                // the license is null.
                LicenseType licType = result.License.LicType;

                // Any expired type other than Perpetual ends here; TimeLimited gets the
                // subscription text, and every other type gets the trial text.
                if (result.Expired && licType != LicenseType.Perpetual)
                {

                    if (licType == LicenseType.TimeLimited)
                    {
                        return new LicenseCheckMessages
                        {
                            SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusExpired,
                            LicenseMessage = Resources.Errors.License_ProductSuscriptionHasExpired,
                            LicenseAlert = Resources.Errors.License_ProductSuscriptionHasExpired
                        };

                    }
                    else
                    {
                        return new LicenseCheckMessages
                        {
                            SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusExpired,
                            LicenseMessage = Resources.Errors.License_ProductTrialHasExpired,
                            LicenseAlert = Resources.Errors.License_ProductTrialHasExpired
                        };

                    }
                }
                else if (!result.Expired && licType == LicenseType.Trial)
                {
                    // With fewer than 15 days left, the trial needs attention and raises an alert;
                    // from 15 days on, it is active and only the message shows the days.
                    if (result.DaysBeforeExpire < 15)
                    {
                        return new LicenseCheckMessages
                        {
                            SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusNeed_Attantion,
                            LicenseMessage = string.Format(Resources.Messages.License_ProductTrialIsAboutToExpireInXdays, result.DaysBeforeExpire),
                            LicenseAlert = string.Format(Resources.Messages.License_ProductTrialIsAboutToExpireInXdays, result.DaysBeforeExpire)
                        };

                    }
                    else
                    {
                        return new LicenseCheckMessages
                        {
                            SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatus_Active,
                            LicenseMessage = string.Format(Resources.Messages.License_ProductTrialIsAboutToExpireInXdays, result.DaysBeforeExpire),
                            LicenseAlert = string.Empty
                        };
                    }
                }
                else if (licType == LicenseType.Perpetual)
                {
                    // Perpetual licenses are reported only as overused or active; user counts come
                    // from the CheckLicense overload that takes them.
                    if (result.HybridCountExceeded || result.NonHybridCountExceeded)
                    {
                        return new LicenseCheckMessages
                        {
                            SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusOverused,
                            LicenseMessage = Resources.Errors.License_LicenseCountExceeded,
                            LicenseAlert = Resources.Errors.License_LicenseOverusedTthereAreMoreObjects
                        };

                    }
                    else
                    {
                        return new LicenseCheckMessages
                        {
                            SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatus_Active,
                            LicenseMessage = string.Empty,
                            LicenseAlert = string.Empty
                        };
                    }
                }
                else if (licType == LicenseType.TimeLimited)
                {

                    // An expired TimeLimited license returned earlier, so this branch sees only
                    // active ones; with fewer than 15 days left it gives the warning without
                    // checking user counts.
                    if (result.DaysBeforeExpire < 15)
                    {
                        return new LicenseCheckMessages
                        {
                            SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusNeed_Attantion,
                            LicenseMessage = string.Format(Resources.Messages.License_ProductSubscriptionIsAboutToExpireInXdays, result.DaysBeforeExpire),
                            LicenseAlert = string.Format(Resources.Messages.License_ProductSubscriptionIsAboutToExpireInXdays, result.DaysBeforeExpire)
                        };

                    }
                    else if (!result.Expired)
                    {
                        // Overuse is reported only when at least 15 days remain; otherwise the
                        // license is active, with the remaining days shown in the message.
                        if (result.HybridCountExceeded || result.NonHybridCountExceeded)
                        {
                            return new LicenseCheckMessages
                            {
                                SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusOverused,
                                LicenseMessage = Resources.Errors.License_LicenseCountExceeded,
                                LicenseAlert = Resources.Errors.License_LicenseOverusedTthereAreMoreObjects
                            };

                        }
                    }
                    return new LicenseCheckMessages
                    {
                        SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatus_Active,
                        LicenseMessage = string.Format(Resources.Messages.License_SubscriptionWillExpireInXdays, result.DaysBeforeExpire),
                        LicenseAlert = string.Empty
                    };
                }
            }
            // Reached by a valid license whose type matched no branch above, such as Freeware,
            // which is never marked as expired.
            return new LicenseCheckMessages
            {
                SubscriptionStatus = Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusError,
                LicenseMessage = Resources.Errors.License_InvalidLicenseFile,
                LicenseAlert = Resources.Errors.License_SubscriptionError
            };
        }
    }


    /// <summary>
    /// Carries the texts and the status produced by GetLicenseMessages.
    /// </summary>
    internal class LicenseCheckMessages
    {
        public string LicenseMessage { get; set; }
        public string LicenseAlert { get; set; }
        public Schema.Contracts.Models.Licensing.subscriptionStatus SubscriptionStatus { get; set; }

        /// <summary>
        /// Maps each status to its localized state text; GetLicenseStateMessage reads from it.
        /// </summary>
        public static System.Collections.Generic.Dictionary<Schema.Contracts.Models.Licensing.subscriptionStatus, string> _subscrStateMessages = new System.Collections.Generic.Dictionary<Schema.Contracts.Models.Licensing.subscriptionStatus, string>()
        {
            { Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatus_Active, Resources.Messages.License_SubscriptionStatus_active },
            { Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusNeed_Attantion, Resources.Messages.License_SubscriptionStatus_attentionNeeded },
            { Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusDeactivated, Resources.Messages.License_SubscriptionStatus_deactivated },
            { Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusError, Resources.Messages.License_SubscriptionStatus_error },
            { Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusExpired, Resources.Messages.License_SubscriptionStatus_expired },
            { Schema.Contracts.Models.Licensing.subscriptionStatus.SubscriptionStatusOverused, Resources.Messages.License_SubscriptionStatus_overused }
        };

        /// <summary>
        /// Returns the text for the current status, or throws ArgumentException if the status has
        /// no entry in the map.
        /// </summary>
        public string GetLicenseStateMessage()
        {
            if (_subscrStateMessages.ContainsKey(this.SubscriptionStatus))
            {
                return _subscrStateMessages[this.SubscriptionStatus];
            }

            throw new ArgumentException("subscriptionStatus");
        }
    }
}
