/*
 * Keeps one license per product major version in the local-machine registry and judges it against
 * the running product. VerifyLicense creates the product key on first use and seeds it with a
 * trial license, reads the stored license back, optionally starts a helper process that recounts
 * directory accounts, and then hands off to CheckLicense. CheckLicense checks the product name,
 * the signature (an MD5 trial hash or a DSA signature verified with an embedded public key), the
 * version format, expiry, the version match and the user count. ApplyNewLicense stores a license
 * file only if that check passes, and GetMessages turns a result into dialog text. Registry value
 * names end in the product major part: LData_, AccountsData_ and AccountsLast_.
 */
namespace Cyverex.License {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.DirectoryServices;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Serialization;
    using Microsoft.Win32;

    /// <summary>
    /// Class LicenseValidator.
    /// </summary>
    public class LicenseValidator {
        /// <summary>
        /// Blanks the stored license for the current major version rather than deleting the key.
        /// ReadLicense then cannot parse the empty value and returns null. Because the key still
        /// exists, VerifyLicense does not seed a new trial, so CheckLicense reports an invalid
        /// result.
        /// </summary>
        public static void ForceReset(FileVersionInfo prodAsmVer, string productName) {
            try {

                using (RegistryKey Key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\Cyverex\\" + productName + "\\")) {
                    if (Key == null) {
                        return;
                    }

                    // The value name matches the one used by WriteLicense and ReadLicense, e.g.
                    // "LData_5" for product major part 5. Any registry error is swallowed by the
                    // surrounding catch.
                    Key.SetValue(string.Format("LData_{0}", prodAsmVer.ProductMajorPart), string.Empty, RegistryValueKind.String);
                }
            }catch(Exception) {

            }
        }

        /// <summary>
        /// Deletes the whole product key, with every version's license and the account-count
        /// values. The next VerifyLicense call finds no key and writes a fresh trial license. A
        /// missing key makes DeleteSubKeyTree throw, and the empty catch ignores that.
        /// </summary>
        public static void StartEval(FileVersionInfo prodAsmVer, string productName) {
            try {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("Software\\Cyverex\\" + productName + "\\");
            }catch(Exception) {

            }
        }

        /// <summary>
        /// Returns true only when the file parses, CheckLicense sets IsValid and the license has
        /// been written to the registry. IsValid reflects only the product-name match and the
        /// signature, so a signed license that CheckLicense also marks expired or freeware is still
        /// stored. A missing file, malformed XML or a registry failure all return false.
        /// </summary>
        public static bool ApplyNewLicense(string selectedFile, FileVersionInfo prodAsmVer, string productName) {
            try {
                // Passing true lets the reader detect the file's encoding from a byte-order mark.
                using (var sl = new StreamReader(selectedFile, true)) {
                    string xmldata = sl.ReadToEnd();
                    sl.Close();
                    var ser = new XmlSerializer(typeof(LicenseData));
                    // With XmlResolver set to null, the reader does not resolve any external
                    // references in the document.
                    using (var stream = new XmlTextReader(new StringReader(xmldata)) { XmlResolver = null }) {
                        var outdata = (LicenseData)ser.Deserialize(stream);
                        var licData = new LicenseValidator();
                        LicenseCheckResult lcr = licData.CheckLicense(outdata, prodAsmVer, productName);
                        if(lcr.IsValid) {
                            WriteLicense(prodAsmVer, productName, outdata);
                            return true;
                        }
                    }
                }
            }catch(Exception) {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Builds an unsigned trial license for the given major version, or for the current one
        /// when productMajorPart is -1. The Version pattern has the form "N.*", e.g. "5.*".
        /// Expiration is today plus 26 days as yyyy-MM-dd, and the user limit is 999999999.
        /// VerifyLicense adds a TrialHash so that CheckSign accepts it.
        /// </summary>
        public static LicenseData GetTLicense(FileVersionInfo prodAsmVer, string productName, int productMajorPart = -1) {
            int pmvrt = ((productMajorPart == -1) ? prodAsmVer.ProductMajorPart : productMajorPart);
            var tld = new LicenseData {
                Product = productName,
                Version = string.Format("{0}.*", pmvrt),
                LicType = LicenseType.Trial,
                Expiration = DateTime.Now.AddDays(26).ToString("yyyy-MM-dd"),
                UsersCount = 999999999,
                IssuedOn = DateTime.Now.ToString("yyyy-MM-dd"),
                IssuedTo = "Trial User",
                Params = new[] {
                                       new LicParam {Key = "Company", Value = "Trial Usage"},
                                       new LicParam {Key = "ContactPerson", Value = "Trial User"},
                                       new LicParam {Key = "Address", Value = "Trial Usage"}
                               }
            };

            return tld;
        }

        /// <summary>
        /// Same shape as GetTLicense, but Expiration is "1600-01-01", so CheckLicense always marks
        /// it expired. UsersCount is 0, which makes CheckLicense skip the account-count comparison.
        /// </summary>
        public static LicenseData GetNoTLicense(FileVersionInfo prodAsmVer, string productName, int productMajorPart = -1) {
            int pmvrt = ((productMajorPart == -1) ? prodAsmVer.ProductMajorPart : productMajorPart);
            var tld = new LicenseData {
                Product = productName,
                Version = string.Format("{0}.*", pmvrt),
                LicType = LicenseType.Trial,
                Expiration = "1600-01-01",
                UsersCount = 0,
                IssuedOn = DateTime.Now.ToString("yyyy-MM-dd"),
                IssuedTo = "Trial User",
                Params = new[] {
                                       new LicParam {Key = "Company", Value = "Trial Usage"},
                                       new LicParam {Key = "ContactPerson", Value = "Trial User"},
                                       new LicParam {Key = "Address", Value = "Trial Usage"}
                               }
            };

            return tld;
        }

        /// <summary>
        /// Overwrites LData_&lt;major&gt; without any check. Callers decide whether the license
        /// deserves storing. A null key from CreateSubKey means nothing is written.
        /// </summary>
        private static void WriteLicense(FileVersionInfo prodAsmVer, string productName, LicenseData lData) {
            using (RegistryKey Key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\Cyverex\\" + productName + "\\")) {
                if (Key == null) {
                    return;
                }

                // Serialized XML goes through UTF-8 bytes and then Base64, so the value is a plain
                // registry string. ReadLicense reverses these steps in the opposite order.
                string licString = Convert.ToBase64String((new UTF8Encoding()).GetBytes(lData.ToXML()));
                Key.SetValue(string.Format("LData_{0}", prodAsmVer.ProductMajorPart), licString, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Returns null when the key or value is missing, or when Base64 decoding or XML parsing
        /// fails for any reason, including an empty value.
        /// </summary>
        private LicenseData ReadLicense(FileVersionInfo prodAsmVer, string productName) {
            try {
                using (
                    RegistryKey Key =
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Cyverex\\" + productName + "\\")) {
                    if (Key == null) {
                        return null;
                    }

                    var licString = (string) Key.GetValue(string.Format("LData_{0}", prodAsmVer.ProductMajorPart), null);
                    if (licString == null) {
                        return null;
                    }
                    byte[] base64EncodedBytes = Convert.FromBase64String(licString);
                    return LicenseData.FromXml((new UTF8Encoding()).GetString(base64EncodedBytes));
                }
            } catch (Exception) {
            }

            return null;
        }

        /// <summary>
        /// Returns the account total stored by CountADAccounts. It is null when the key or value is
        /// absent, or when the value is not an integer and the unboxing cast throws.
        /// </summary>
        private int? ReadAccountsCount(FileVersionInfo prodAsmVer, string productName) {
            try {
                RegistryKey Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Cyverex\\" + productName + "\\");
                if (Key == null) {
                    return null ;
                }

                var aCount = Key.GetValue(string.Format("AccountsData_{0}", prodAsmVer.ProductMajorPart), null);
                if (aCount == null) {
                    return null;
                }
                // RegistryValueKind.DWord values come back boxed as int, so the cast succeeds only
                // for values written as DWORD.
                return (int) aCount;
            } catch (Exception) {

            }

            return null;
        }

        /// <summary>
        /// Verifies the license.
        /// </summary>
        /// <param name="prodAsmVer">The prod asm ver.</param>
        /// <param name="productName">Name of the product.</param>
        /// <param name="domainDN">The domain dn.</param>
        /// <returns>LicenseCheckResult.</returns>
        public LicenseCheckResult VerifyLicense(FileVersionInfo prodAsmVer, string productName, string domainDN) {
            // The key is only opened for reading here. The trial-seeding branch creates it when it
            // is missing.
            RegistryKey Key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Cyverex\\" + productName + "\\");
            LicenseData ld = null;
            // A missing product key is treated as first use. A trial license is generated and
            // hashed with MD5 over the ASCII bytes of GetSrcHashCode, which is the same
            // computation CheckSign repeats on the trial path. Key stays null, so only the
            // trial-hash path can validate it.
            if (Key == null) {
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\Cyverex\\" + productName + "\\");

                LicenseData newEval        = GetTLicense(prodAsmVer, productName);
                string      strToHash      = newEval.GetSrcHashCode();
                var         alg            = new MD5CryptoServiceProvider();
                var         uEncode        = new ASCIIEncoding();
                byte[]      encodedLicense = uEncode.GetBytes(strToHash);
                byte[]      outdata        = alg.ComputeHash(encodedLicense, 0, encodedLicense.Length);
                newEval.TrialHash = outdata;
                newEval.Key       = null;

                WriteLicense(prodAsmVer, productName, newEval);
            }

            // Reads back from the registry even right after seeding, so the seeded and existing
            // cases go through the same parsing.
            ld = ReadLicense(prodAsmVer, productName);
            // With a domain given, the helper is started with /CountNow and the escaped domain, in
            // the directory of this assembly. The process is not waited on, and Close only
            // releases the handle. The count that CheckLicense reads is therefore whatever was
            // stored before this call.
            if (!string.IsNullOrWhiteSpace(domainDN)) {
                string curAsmPathFile = Assembly.GetExecutingAssembly().GetName().CodeBase;
                if (curAsmPathFile.StartsWith("file:///")) {
                    curAsmPathFile = curAsmPathFile.Remove(0, 8);
                }
                string curAsmPath = Path.GetDirectoryName(curAsmPathFile);

                var p1 = new Process {
                                             StartInfo =
                                             {
                                                 FileName  = "Cyverex.Suspend.exe",
                                                 Arguments = string.Format("/CountNow /Domain=\"{0}\"", EscapeArgument(domainDN)),                                                
                                             }
                                     };
                if(!string.IsNullOrWhiteSpace(curAsmPath))
                    p1.StartInfo.WorkingDirectory = curAsmPath;

                p1.Start();
                p1.Close();
            }

            return CheckLicense(ld, prodAsmVer, productName);
        }

        /// <summary>
        /// Applies Windows command-line quoting so the domain survives inside the surrounding
        /// double quotes of the argument string.
        /// </summary>
        private static string EscapeArgument(string value) {
            // Backslashes that precede a quote are doubled and the quote is escaped. Example: a\"b
            // becomes a\\\"b.
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled so they do not escape the closing quote added by
            // the caller. Example: dc\ becomes dc\\.
            return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        /// <summary>
        /// Delegates to the integer overload. It does not read the registry account count, so
        /// ActiveAccountsCount comes back as 0.
        /// </summary>
        public LicenseCheckResult VerifyLicense(LicenseData ld, int majorVersion, string productName) {
            return CheckLicense(ld, majorVersion, productName);
        }

        /// <summary>
        /// Computes the same source string that was signed or hashed. Trial licenses that carry a
        /// TrialHash are checked by comparing MD5 digests. Every other license needs a DSA
        /// signature in Key. ASCIIEncoding turns non-ASCII characters into '?', so both sides hash
        /// those replaced bytes.
        /// </summary>
        private bool CheckSign(LicenseData ld) {
            string strToHash = ld.GetSrcHashCode();
            if (ld.TrialHash != null && ld.LicType == LicenseType.Trial) {
                var alg = new MD5CryptoServiceProvider();
                var uEncode = new ASCIIEncoding();
                byte[] encodedLicense = uEncode.GetBytes(strToHash);
                byte[] outdata = alg.ComputeHash(encodedLicense, 0, encodedLicense.Length);
                return outdata.SequenceEqual(ld.TrialHash);
            }

            // On the DSA path, a null Key or a missing key resource throws. CheckLicense catches
            // this and reports the license as invalid.
            var encoding = new ASCIIEncoding();
            byte[] rgbToSend = encoding.GetBytes(strToHash);
            // The key size passed to the constructor is replaced by whatever ImportParameters
            // loads from the embedded XML. VerifyData hashes the bytes itself before checking the
            // signature.
            var alg2 = new DSACryptoServiceProvider(1024);
            var ser = new XmlSerializer(typeof(DSAParameters));
            DSAParameters data;
            using (var stream = new XmlTextReader(new StringReader(GetPublickKey()))) {
                data = (DSAParameters)ser.Deserialize(stream);
            }
            alg2.ImportParameters(data);
            return alg2.VerifyData(rgbToSend, ld.Key);
        }

        /// <summary>
        /// Removes only the last-count date, so the next CountADAccounts call recounts regardless
        /// of the six-day window. Passing false to DeleteValue means a missing value is not an
        /// error.
        /// </summary>
        public static void ResetCount(FileVersionInfo prodAsmVer, string productName) {
            RegistryKey Key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Cyverex\\" + productName + "\\", true);

            if (Key == null) {
                return;
            }

            Key.DeleteValue(string.Format("AccountsLast_{0}", prodAsmVer.ProductMajorPart), false);
        }

        /// <summary>
        /// Counts directory user accounts at most about once every six days and stores the total
        /// and today's date under the version-suffixed names. The key is opened writable. A missing
        /// key means nothing is counted.
        /// </summary>
        public static void CountADAccounts(string domainDN, FileVersionInfo prodAsmVer, string productName) {
            RegistryKey Key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Cyverex\\" + productName + "\\", true);

            if (Key == null) {
                return;
            }

            var lastDate = Key.GetValue(string.Format("AccountsLast_{0}", prodAsmVer.ProductMajorPart), null);
            if (lastDate != null) {
                try {
                    var dt = DateTime.ParseExact((string)lastDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // The stored date parses as midnight. Example: counted on the 1st, so dt plus
                    // six days is the 7th at 00:00. Calls through the 6th return early, and from
                    // just after midnight on the 7th they recount. An unparseable date is ignored
                    // and a count runs.
                    if (dt.AddDays(6) >= DateTime.Now) {
                        return;
                    }
                } catch (Exception) {

                }
            }

            try {
                var domain = new DirectoryEntry(domainDN.Contains("LDAP://") ? domainDN : "LDAP://" + domainDN);

                // The filter selects person/user objects and uses the LDAP bitwise-AND matching
                // rule on userAccountControl to exclude accounts with the disabled flag. PageSize
                // enables paged retrieval, and SizeLimit caps the total.
                DirectorySearcher search = new DirectorySearcher(domain) {
                    SizeLimit = 100000,
                    SearchScope = SearchScope.Subtree,
                    PageSize = 1000,
                    Filter = string.Format("(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2))) ")
                };
                search.PropertiesToLoad.Clear();

                int count = search.FindAll().Count;

                // The count is written as a DWORD, which ReadAccountsCount relies on when it
                // unboxes to int. The date is only written after a successful search, so a failure
                // keeps the previous values and retries on the next call.
                Key.SetValue(string.Format("AccountsData_{0}", prodAsmVer.ProductMajorPart), count, RegistryValueKind.DWord);
                Key.SetValue(string.Format("AccountsLast_{0}", prodAsmVer.ProductMajorPart), DateTime.Now.ToString("yyyy-MM-dd"), RegistryValueKind.String);
            } catch (Exception) {

            }
        }

        /// <summary>
        /// The result starts as invalid and freeware. Each check either returns early with that
        /// state or refines it, and any exception falls back to invalid and freeware. IsValid
        /// becomes true only after a non-null license passes the name and signature checks, which
        /// GetMessages relies on before reading License.
        /// </summary>
        public LicenseCheckResult CheckLicense(LicenseData lic, FileVersionInfo prodAsmVer, string productName) {
            // A missing or unreadable count is treated as 0 accounts.
            int cnt = this.ReadAccountsCount(prodAsmVer, productName) ?? 0;
            var res = new LicenseCheckResult {IsValid = false, IsFreeWareMode = true, EnfoceShowLicenseDilaog = false, License = lic};

            if (lic == null) {
                return res;
            }

            try {
                int productMajorPart = prodAsmVer.ProductMajorPart;
                int productMinorPart = prodAsmVer.ProductMinorPart;


                res.License = lic;

                // Product names are compared ignoring case. A mismatch returns before the
                // signature is checked.
                if (string.Compare(lic.Product, productName, true) != 0) {
                    res.IsValid = false;
                    res.IsFreeWareMode = true;
                    return res;
                }

                res.IsValid = CheckSign(lic);

                if (!res.IsValid) {
                    return res;
                }

                // The version must have exactly two dot-separated parts, such as "5.*" or "5.2".
                // Something like "5.2.1" leaves the result valid but in freeware mode.
                var splVer = lic.Version.Split(new[] {'.'});

                if (splVer.Length != 2) {
                    res.IsFreeWareMode = true;
                    return res;
                }

                res.IsFreeWareMode = lic.LicType == LicenseType.Freeware;

                // Perpetual licenses and licenses with no Expiration are never expired. Freeware
                // licenses get a parsed date but are never marked expired. A date not in
                // yyyy-MM-dd form throws and ends in the invalid catch.
                if (lic.Expiration != null && lic.LicType != LicenseType.Perpetual) {
                    DateTime expDate = DateTime.ParseExact(lic.Expiration, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    res.Expired = expDate <= DateTime.Now && lic.LicType != LicenseType.Perpetual &&
                                  lic.LicType != LicenseType.Freeware;
                    res.DaysBeforeExpire = 0;

                    if (!res.Expired && lic.LicType != LicenseType.Perpetual && lic.LicType != LicenseType.Freeware) {
                        // Whole days are truncated. Example: expiry on the 10th at 00:00, checked
                        // on the 7th at 18:00, gives 2.25 days, reported as 2.
                        TimeSpan tsp = expDate - DateTime.Now;
                        res.DaysBeforeExpire = (int) tsp.TotalDays;
                    }
                } else {
                    res.Expired = false;
                    res.DaysBeforeExpire = 0;
                }

                // check license expired and version here
                if (lic.LicType != LicenseType.TimeLimited && lic.LicType != LicenseType.Trial || res.Expired) // FREEWARE MODE
                {

                    // Runs for every type other than TimeLimited and Trial, and for any expired
                    // license. The major part must match exactly, and the minor part must match
                    // unless it is "*". Example: "5.*" passes on product 5.3, while "5.2" on 5.3
                    // falls to freeware. A non-numeric part throws and the result becomes invalid.
                    if (
                        Convert.ToInt32(splVer[0]) != productMajorPart ||
                        ((string.Compare(splVer[1], "*", StringComparison.OrdinalIgnoreCase) != 0) && Convert.ToInt32(splVer[1]) != productMinorPart)) {
                        res.IsFreeWareMode = true;
                        return res;
                    }
                }

                res.CountExceeded = false;

                // A UsersCount of 0 skips the comparison, leaving CountExceeded false and
                // ActiveAccountsCount at 0.
                if (lic.UsersCount != 0) {
                    res.CountExceeded = cnt > lic.UsersCount;
                    res.ActiveAccountsCount = cnt;
                }
            } catch (Exception e) {
                res.IsValid = false;
                res.IsFreeWareMode = true;
            }

            // Expiry always forces freeware mode, including paths that set IsFreeWareMode to false
            // earlier.
            if (res.Expired) {
                res.IsFreeWareMode = true;
            }
            return res;
        }

        /// <summary>
        /// Returns the XML text of the DSA public key embedded as a manifest resource. If the
        /// resource is absent, the stream is null and the StreamReader constructor throws.
        /// </summary>
        protected static string GetPublickKey() {
            string dummy = string.Empty;
            using (Stream Stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Cyverex.License.DSApublicKey.key")) {
                using (StreamReader objReader = new StreamReader(Stream, Encoding.UTF8)) {
                    dummy = objReader.ReadToEnd();
                }
            }

            return dummy;
        }

        /// <summary>
        /// Branches are tested in order and the first match wins, so their order defines priority.
        /// </summary>
        public static LicenseMessages GetMessages(LicenseCheckResult result) {
            // Invalid results get the freeware message without touching License, which can be null
            // in that case.
            if(!result.IsValid) {
                return new LicenseMessages {
                                                   ShowOnMainDialogs = true,
                                                   TitleOnMainDialog = Resources.LicenseTitle_FreewareLearnMore,
                                                   IsTitleRed = true,
                                                   Title = Resources.LicenseTitle_FREEWAREMODE,
                                                   Details = Resources.LicenseTitle_FreewareTrialExpiredDetails
                                           };
            }

            LicenseType productType = result.License.LicType;
            // Freeware mode takes precedence over all remaining branches. Since CheckLicense sets
            // IsFreeWareMode for every expired license, expired results normally stop here.
            if(result.IsFreeWareMode || productType == LicenseType.Freeware || (productType == LicenseType.Trial && result.Expired)) {
                return new LicenseMessages {
                                                   ShowOnMainDialogs = true,
                                                   TitleOnMainDialog = Resources.LicenseTitle_FreewareLearnMore,
                                                   IsTitleRed = true,
                                                   Title = Resources.LicenseTitle_FREEWAREMODE,
                                                   Details = Resources.LicenseTitle_FreewareTrialExpiredDetails
                                           };
            }
            // Expired time-limited licenses get the paid-expiry details rather than the
            // trial-expiry text.
            if(result.Expired && productType == LicenseType.TimeLimited) {
                return new LicenseMessages {
                                                   ShowOnMainDialogs = true,
                                                   TitleOnMainDialog = Resources.LicenseTitle_FreewareLearnMore,
                                                   IsTitleRed = true,
                                                   Title = Resources.LicenseTitle_FREEWAREMODE,
                                                   Details = Resources.LicenseTitle_PaidExpiredDetails
                                           };
            }
            // An active trial shows the remaining whole days in both the main-dialog title and the
            // title.
            if(!result.Expired && productType == LicenseType.Trial) {
                return new LicenseMessages {
                                                   ShowOnMainDialogs = true,
                                                   TitleOnMainDialog = string.Format(Resources.LicenseTitle_FreeTrialThereAreXDaysRemaining,
                                                                                     result.DaysBeforeExpire),
                                                   IsTitleRed = true,
                                                   Title = string.Format(Resources.LicenseTitle_ThereAreXDaysRemaining, result.DaysBeforeExpire),
                                                   Details = Resources.LicenseTitle_TrialNotExpiredDetails
                                           };
            }

            // For perpetual licenses, an exceeded count shows a non-red notice. Otherwise nothing
            // is shown on the main dialogs.
            if(productType == LicenseType.Perpetual) {
                if(result.CountExceeded) {
                    return new LicenseMessages {
                                                       ShowOnMainDialogs = true,
                                                       TitleOnMainDialog = Resources.LicenseTitleCountExceeded,
                                                       IsTitleRed = false,
                                                       Title = string.Empty,
                                                       Details = Resources.LicenseTitle_DetailedLicenseInformation
                                               };
                }
                return new LicenseMessages {
                                                   ShowOnMainDialogs = false,
                                                   TitleOnMainDialog = string.Empty,
                                                   IsTitleRed = false,
                                                   Title = string.Empty,
                                                   Details = Resources.LicenseTitle_DetailedLicenseInformation
                                           };
            }

            if(productType == LicenseType.TimeLimited) {
                // Fewer than 15 remaining days shows an expiry warning. This check comes before
                // the count-exceeded check.
                if(result.DaysBeforeExpire < 15) {
                    return new LicenseMessages {
                                                       ShowOnMainDialogs = true,
                                                       TitleOnMainDialog = string.Format(Resources.LicenseTitleYourLicenseWillExpireInXDays,
                                                                                         result.DaysBeforeExpire),
                                                       IsTitleRed = true,
                                                       Title = string.Format(Resources.LicenseTitleYourLicenseWillExpireInXDays,
                                                                             result.DaysBeforeExpire),
                                                       Details = Resources.LicenseTitle_DetailedLicenseInformation
                                               };
                }
                if(!result.Expired && result.CountExceeded) {
                    return new LicenseMessages {
                                                       ShowOnMainDialogs = true,
                                                       TitleOnMainDialog = Resources.LicenseTitleCountExceeded,
                                                       IsTitleRed = true,
                                                       Title = result.DaysBeforeExpire < 15
                                                                   ? string.Format(Resources.LicenseTitleYourLicenseWillExpireInXDays,
                                                                                   result.DaysBeforeExpire)
                                                                   : "",
                                                       Details = Resources.LicenseTitle_DetailedLicenseInformation
                                               };
                }
                // A time-limited license with 15 or more days left still shows the days in Title,
                // but leaves the main-dialog title empty.
                return new LicenseMessages {
                                                   ShowOnMainDialogs = true,
                                                   TitleOnMainDialog = string.Empty,
                                                   IsTitleRed = true,
                                                   Title = string.Format(Resources.LicenseTitleYourLicenseWillExpireInXDays,
                                                                         result.DaysBeforeExpire),
                                                   Details = Resources.LicenseTitle_DetailedLicenseInformation
                                           };
            }
            // Covers any type not handled above, such as Unknown, with the freeware message.
            return new LicenseMessages {
                                               ShowOnMainDialogs = true,
                                               TitleOnMainDialog = Resources.LicenseTitle_FreewareLearnMore,
                                               IsTitleRed = true,
                                               Title = Resources.LicenseTitle_FREEWAREMODE,
                                               Details = Resources.LicenseTitle_FreewareTrialExpiredDetails
                                       };
        }

        // we should consider Minor version of product only when stable version released. For now considering only Major version
        public LicenseCheckResult CheckLicense(LicenseData lic, Int32 prodAsmVer, string productName) {            
            // Unlike the registry-based overload, the account count is fixed at 0. The version
            // check also happens before expiry is evaluated, and it depends only on the license
            // type, not on whether the license has expired.
            int cnt = 0;
            var res = new LicenseCheckResult {IsValid = false, IsFreeWareMode = true, EnfoceShowLicenseDilaog = false, License = lic};

            if (lic == null) {
                return res;
            }

            try {
                Int32 productMajorPart = prodAsmVer;

                res.License = lic;

                if (string.Compare(lic.Product, productName, true) != 0) {
                    res.IsValid = false;
                    res.IsFreeWareMode = true;
                    return res;
                }

                res.IsValid = CheckSign(lic);

                if (!res.IsValid) {
                    return res;
                }

                var splVer = lic.Version.Split(new[] {'.'});

                if (splVer.Length != 2) {
                    res.IsFreeWareMode = true;
                    return res;
                }

                // check license expired and version here
                if (lic.LicType != LicenseType.TimeLimited && lic.LicType != LicenseType.Trial) // FREEWARE MODE
                {
                    // For types other than TimeLimited and Trial, the major part must match and
                    // the minor part must be "*". Example: "5.*" passes for major 5, while "5.2"
                    // falls to freeware.
                    if (
                        Convert.ToInt32(splVer[0]) != productMajorPart ||
                        ((string.Compare(splVer[1], "*", StringComparison.OrdinalIgnoreCase) != 0))) {
                        res.IsFreeWareMode = true;
                        return res;
                    }
                }

                // Trial and TimeLimited licenses reach this line without any version comparison.
                res.IsFreeWareMode = lic.LicType == LicenseType.Freeware;

                if (lic.Expiration != null && lic.LicType != LicenseType.Perpetual) {
                    DateTime expDate = DateTime.ParseExact(lic.Expiration, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    res.Expired = expDate <= DateTime.Now && lic.LicType != LicenseType.Perpetual &&
                                  lic.LicType != LicenseType.Freeware;
                    res.DaysBeforeExpire = 0;

                    if (!res.Expired && lic.LicType != LicenseType.Perpetual && lic.LicType != LicenseType.Freeware) {
                        TimeSpan tsp = expDate - DateTime.Now;
                        res.DaysBeforeExpire = (int) tsp.TotalDays;
                    }
                } else {
                    res.Expired = false;
                    res.DaysBeforeExpire = 0;
                }

                res.CountExceeded = false;

                // With cnt at 0, CountExceeded can only become true for a negative UsersCount, and
                // ActiveAccountsCount is reported as 0.
                if (lic.UsersCount != 0) {
                    res.CountExceeded = cnt > lic.UsersCount;
                    res.ActiveAccountsCount = cnt;
                }
            } catch (Exception e) {
                res.IsValid = false;
                res.IsFreeWareMode = true;
            }

            if (res.Expired) {
                res.IsFreeWareMode = true;
            }
            return res;
        }

        
    }
}
