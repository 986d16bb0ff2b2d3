/*
 * Builds per-user SaAdObjectInfo records from two sources: on-premises Active Directory searched
 * over LDAP, and cloud user resources already gathered in an AnalyticsContext. CollectAdUsersEx
 * picks credentials per domain and has CollectFromDomain page through each domain's person
 * objects, writing attributes into a JsonBlobStore under numeric keys. Where a matching cloud user
 * is found by UPN, external directory object id or immutable id, it also adds that user's
 * licenses, enabled service plans, sign-in activity and licensing groups. Manager DNs are resolved
 * across domains only after every domain has been read. CollectOfficeUsersEx fills the same keys
 * from cloud users alone, and BuildAssignedLicense, BuildAssignedPlan and ResolveSkuIds turn IDs
 * into tokens through the context's license map, dropping anything unmapped.
 */
using Cyverex.Graph.PowerShell;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Cyverex.PolicyManager.Model;
using AssignedLicense = Cyverex.PolicyManager.Model.AssignedLicense;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;


namespace Cyverex.PolicyManager.Helpers
{
    using Resource = Cyverex.Graph.PowerShell.Model.Resource;
    using AssignedPlan = Cyverex.PolicyManager.Model.AssignedPlan;
    /// <summary>
    /// Holds no instance state, so one instance can serve both collection paths; GetCountryMap is
    /// rebuilt on every CollectOfficeUsersEx call.
    /// </summary>
    class AdCollectUserInfo
    {
        /// <summary>
        /// LDAP attributes requested for every domain whose attribute context does not report
        /// Exchange attributes. Each one read in CollectFromDomain must be listed here, or its
        /// value never comes back.
        /// </summary>
        private static readonly string[] DefaultAttributes = new string[]
        {
            "userPrincipalName", "manager", "distinguishedname", "objectGUID", "displayName", "cn", "whenCreated",
            "userAccountControl", "countryCode", "c", "department", "physicalDeliveryOfficeName", "l", "company",
            "lastLogonTimestamp"
        };

        /// <summary>
        /// Same list plus extensionAttribute1 to 15, used when the domain's context has
        /// ExchAttributesPresent set.
        /// </summary>
        private static readonly string[] DefaultAttributesWithExchange = new string[]
        {
            "userPrincipalName", "manager", "distinguishedname", "objectGUID", "displayName", "cn", "whenCreated",
            "userAccountControl", "countryCode", "c", "department", "physicalDeliveryOfficeName", "l", "company",
            "lastLogonTimestamp",
            "extensionAttribute1", "extensionAttribute2", "extensionAttribute3", "extensionAttribute4",
            "extensionAttribute5", "extensionAttribute6", "extensionAttribute7", "extensionAttribute8",
            "extensionAttribute9", "extensionAttribute10", "extensionAttribute11", "extensionAttribute12",
            "extensionAttribute13", "extensionAttribute14", "extensionAttribute15"
        };

        /// <summary>
        /// Gives the blob key for each extension attribute, so the key cannot be derived from the
        /// attribute's number; for example extensionAttribute10 is stored under "12", not "20".
        /// Lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> ExtAttrMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "extensionAttribute1", "11" },
            { "extensionAttribute2", "18" },
            { "extensionAttribute3", "19" },
            { "extensionAttribute4", "20" },
            { "extensionAttribute5", "21" },
            { "extensionAttribute6", "22" },
            { "extensionAttribute7", "23" },
            { "extensionAttribute8", "24" },
            { "extensionAttribute9", "25" },
            { "extensionAttribute10", "12" },
            { "extensionAttribute11", "13" },
            { "extensionAttribute12", "14" },
            { "extensionAttribute13", "15" },
            { "extensionAttribute14", "16" },
            { "extensionAttribute15", "17" }
        };

        /// <summary>
        /// Two views of the same country strings in the "alpha2_number" form; both dictionaries are
        /// always non-null, even if loading fails.
        /// </summary>
        private class CountryMaps
        {
            public Dictionary<string, string> ByAlpha2;
            public Dictionary<string, string> ByName;
        }
        /// <summary>
        /// Reads the embedded CoutryCodes.xml resource and, for each country element, keys the
        /// combined string by its alpha-2 code and by its name. If the resource is missing or
        /// empty, the maps come back empty rather than null.
        /// </summary>
        private CountryMaps GetCountryMap()
        {
            var byAlpha2 = new Dictionary<string, string>();
            var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var result = new CountryMaps
            {
                ByAlpha2 = byAlpha2,
                ByName = byName
            };

            // Any failure here, such as a non-numeric country-code, is only traced; the maps keep
            // the countries read before the failure.
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().
                       GetManifestResourceStream("Cyverex.PolicyManager.CoutryCodes.xml"))
                {
                    // GetManifestResourceStream returns null when no resource has that name, which
                    // leaves both maps empty.
                    if (stream != null)
                    {
                        using (var resourceReader = new StreamReader(stream))
                        {
                            var resource = resourceReader.ReadToEnd();

                            if (!string.IsNullOrWhiteSpace(resource))
                            {
                                using (XmlReader reader = XmlReader.Create(new StringReader(resource)))
                                {
                                    // Each country element is expected to carry the name, alpha-2
                                    // and country-code attributes; reader.Value is read right
                                    // after each MoveToAttribute.
                                    while (reader.ReadToFollowing("country"))
                                    {
                                        reader.MoveToAttribute("name");
                                        var sCountryName = reader.Value;

                                        reader.MoveToAttribute("alpha-2");
                                        var sAlpha2 = reader.Value;

                                        reader.MoveToAttribute("country-code");
                                        var sCountryCode = reader.Value;

                                        // Convert.ToInt32 drops leading zeros, so alpha-2 "XY"
                                        // with country-code "007" gives "XY_7". This matches the
                                        // "c_countryCode" form that CollectFromDomain writes under
                                        // key 7.
                                        var country = $"{sAlpha2}_{Convert.ToInt32(sCountryCode)}";

                                        // Add throws on a repeated alpha-2 code, which ends
                                        // loading through the catch below. ByName instead keeps
                                        // the last country that had a given name, and compares
                                        // names ignoring case.
                                        byAlpha2.Add(sAlpha2, country);
                                        byName[sCountryName] = country;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetCountryMap");
            }

            return result;
        }

        /// <summary>
        /// mapDcDomain maps a domain controller (key) to its domain name (value). Results are keyed
        /// by AD objectGUID, so a GUID seen in a later domain replaces the earlier record. The
        /// manager pass runs only after every domain has been collected, so a manager in another
        /// domain still resolves.
        /// </summary>
        public Dictionary<Guid, SaAdObjectInfo> CollectAdUsersEx(
        AnalyticsContext context,
            Dictionary<string, string> mapDcDomain,
            ManagedDomainsRootNode mdnode,
            string userName,
            SecureString pwd,
            Dictionary<string, AttributeSetPerDomainContext> mapAttrsPresent)
        {
            var result = new Dictionary<Guid, SaAdObjectInfo>();
            var byDn = new Dictionary<string, SaAdObjectInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (var domainInfo in mapDcDomain)
            {
                // Credential order is: the passed-in pair, then the domain's forest credentials,
                // then the domain's own credentials. Each later step with a non-blank user name
                // overrides the earlier one.
                var effectiveUserName = userName;
                var effectivePwd = pwd;

                if (mdnode != null)
                {
                    var domainConfig = mdnode.Domains.Find(z =>
                        string.Compare(z.Domain, domainInfo.Value, StringComparison.OrdinalIgnoreCase) == 0);
                    if (domainConfig != null)
                    {
                        var forest = mdnode.Forests.Find(z =>
                            string.Compare(z.Forest, domainConfig.Forest, StringComparison.OrdinalIgnoreCase) == 0);
                        // The password is taken together with the user name even if it is null;
                        // only the user name is checked.
                        if (forest != null && forest.Credentials != null &&
                            !string.IsNullOrWhiteSpace(forest.Credentials.UserName))
                        {
                            effectiveUserName = forest.Credentials.UserName;
                            effectivePwd = forest.Credentials.Password;
                        }

                        if (domainConfig.Credentials != null && !string.IsNullOrWhiteSpace(domainConfig.Credentials.UserName))
                        {
                            effectiveUserName = domainConfig.Credentials.UserName;
                            effectivePwd = domainConfig.Credentials.Password;
                        }
                    }
                }

                // byDn keys on distinguished name, ignoring case, and is used only for the manager
                // lookup below; a repeated DN keeps the last user read.
                foreach (var user in CollectFromDomain(context, domainInfo.Key, domainInfo.Value, effectiveUserName, effectivePwd, mapAttrsPresent))
                {
                    byDn[user.DistinguishedName] = user;
                    result[user.ObjectGuid] = user;
                }
            }

            // A manager DN that was not collected from any listed domain is left unresolved, and
            // keys 29 to 32 are then not set for that user.
            foreach (var user in result.Values)
            {
                var manager = user.Manager;
                if (!string.IsNullOrEmpty(manager) && byDn.TryGetValue(manager, out var managerUser))
                {
                    user.SetUserInfoProperty("31", managerUser.ObjectGuid);
                    user.SetUserInfoProperty("32", managerUser.Upn);
                    user.SetUserInfoProperty("29", managerUser.Cn);
                    user.SetUserInfoProperty("30", managerUser.DisplayName);
                }
            }

            return result;
        }

        /// <summary>
        /// Searches one domain for user person objects and returns a record per entry that converts
        /// without error. A failing entry is traced and skipped, while a failure in the search
        /// itself propagates after the searcher and entry are disposed. context.OfficeUsers is
        /// looked up by UPN, and context.LicenseMap resolves license and plan IDs.
        /// </summary>
        private static IEnumerable<SaAdObjectInfo> CollectFromDomain(
            AnalyticsContext context,

            string dc,
            string domain,
            string userName,
            SecureString pwd,
            Dictionary<string, AttributeSetPerDomainContext> mapAttrsPresent)
        {
            var result = new List<SaAdObjectInfo>();
            var officeUsers = context.OfficeUsers;
            var licenseMap = context.LicenseMap;

            DirectoryEntry dirEntry = null;
            DirectorySearcher searcher = null;
            try
            {
                dirEntry = new DirectoryEntry($"LDAP://{dc}/{domain}");

                // If username provided, override default creds. Else, use defaultcreds 
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    dirEntry.Username = userName;
                    dirEntry.Password = pwd.ToInsecureStr();
                }

                searcher = new DirectorySearcher(dirEntry);
                // Requires both objectClass=user and objectCategory=person, which keeps computer
                // accounts (also of class user) out.
                searcher.Filter = "(&(&(objectClass=user)(objectCategory=person)))";
                searcher.SearchScope = SearchScope.Subtree;
                // A non-zero PageSize makes FindAll page through results instead of stopping at
                // the server's size limit.
                searcher.PageSize = 1000;
                var exchAttrPresents = false;
                var additionalAttrs = string.Empty;
                AttributeSetPerDomainContext attrsControlContext = null;
                // Domains without an entry in mapAttrsPresent get only DefaultAttributes, and no
                // alternative UPN matching is done for them.
                if (mapAttrsPresent.ContainsKey(domain))
                {
                    attrsControlContext = mapAttrsPresent[domain];
                    exchAttrPresents = attrsControlContext.ExchAttributesPresent;
                    if (attrsControlContext.MsDSConsistencyGuidPresent)
                    {
                        additionalAttrs += "mS-DS-ConsistencyGuid";
                    }

                    // Builds a comma-separated list; with both flags set it becomes
                    // "mS-DS-ConsistencyGuid,msDS-ExternalDirectoryObjectId", which is split back
                    // into two names below.
                    if (!string.IsNullOrWhiteSpace(additionalAttrs))
                    {
                        additionalAttrs += ",";
                    }

                    if (attrsControlContext.MsDSExternalDirectoryObjectIdPresent)
                    {
                        additionalAttrs += "msDS-ExternalDirectoryObjectId";
                    }
                }

                PolicyManagerWindowsService.GetLog().Trace("exchAttrPresents:{0} additionalAttrs: {1}", 
                    exchAttrPresents, additionalAttrs);
                // Any attribute not in the loaded list reads back without values, so the Count
                // checks below simply skip it.
                searcher.PropertiesToLoad.AddRange(exchAttrPresents ? DefaultAttributesWithExchange : DefaultAttributes);
                if (!string.IsNullOrWhiteSpace(additionalAttrs))
                {
                    searcher.PropertiesToLoad.AddRange(additionalAttrs.Split(','));
                }

                using (var results = searcher.FindAll())
                {
                    PolicyManagerWindowsService.GetLog().Trace("CollectAdUsers>>Count:{0}", results.Count);

                    // Each entry has its own try block, so one bad entry (for example one lacking
                    // objectGUID or distinguishedname, whose [0] index throws) does not stop the
                    // rest.
                    foreach (SearchResult searchResult in results)
                    {
                        Guid? objectGuid = null;
                        string distinguishedname = null;
                        string extextensionAttributeN = null;
                        byte[] msDSConsistencyGuidValue = null;

                        try
                        {
                            var userInfoBlob = new JsonBlobStore { Id = "UserInfo" };

                            // objectGUID arrives as 16 raw bytes in the order Guid(byte[])
                            // expects. It is read first so the failure log can name the entry by
                            // GUID.
                            var guidBytes = (byte[])searchResult.Properties["objectGUID"][0];
                            objectGuid = new Guid(guidBytes);

                            if (attrsControlContext != null)
                            {
                                if (attrsControlContext.MsDSConsistencyGuidPresent)
                                {
                                    if (searchResult.Properties["mS-DS-ConsistencyGuid"].Count > 0)
                                    {
                                        var resCount = (byte[])searchResult.Properties["mS-DS-ConsistencyGuid"][0];
                                        // Only a non-empty consistency GUID is kept; it later
                                        // replaces objectGUID as the immutable-id source.
                                        if (resCount != null && resCount.Count() >= 1)
                                        {
                                            msDSConsistencyGuidValue = resCount;
                                        }
                                    }
                                }

                                if (attrsControlContext.MsDSExternalDirectoryObjectIdPresent)
                                {
                                    if (searchResult.Properties["msDS-ExternalDirectoryObjectId"].Count > 0)
                                    {
                                        extextensionAttributeN = (string)searchResult.Properties["msDS-ExternalDirectoryObjectId"][0];
                                    }
                                }
                            }

                            var userPrincipalName = string.Empty;
                            // The DN is read without a Count check, so a missing DN throws and the
                            // entry is skipped.
                            distinguishedname = (string)searchResult.Properties["distinguishedname"][0];
                            userInfoBlob.Data["10"] = distinguishedname;
                            if (!string.IsNullOrWhiteSpace(distinguishedname))
                            {
                                // Key 34 gets the canonical name of the DN's parent container,
                                // that is, the DN with its own RDN removed.
                                userInfoBlob.Data["34"] = 
                                    DNPathHelpers.GetCanonicalNameForDnS(DNPathHelpers.GetParentDnForDnS(distinguishedname));
                            }

                            if (searchResult.Properties["userPrincipalName"].Count > 0)
                            {
                                userPrincipalName = (string)searchResult.Properties["userPrincipalName"][0];
                                userInfoBlob.Data["36"] = userPrincipalName;
                            }

                            if (searchResult.Properties["manager"].Count > 0)
                            {
                                userInfoBlob.Data["28"] = (string)searchResult.Properties["manager"][0];
                            }

                            if (searchResult.Properties["cn"].Count > 0)
                            {
                                userInfoBlob.Data["4"] = (string)searchResult.Properties["cn"][0];
                            }

                            if (searchResult.Properties["displayName"].Count > 0)
                            {
                                userInfoBlob.Data["9"] = (string)searchResult.Properties["displayName"][0];
                            }

                            if (searchResult.Properties["l"].Count > 0)
                            {
                                userInfoBlob.Data["3"] = (string)searchResult.Properties["l"][0];
                            }

                            if (searchResult.Properties["company"].Count > 0)
                            {
                                userInfoBlob.Data["5"] = (string)searchResult.Properties["company"][0];
                            }

                            if (searchResult.Properties["whenCreated"].Count > 0)
                            {
                                // whenCreated is converted to UTC; key 37 holds creation time in
                                // both collection paths.
                                userInfoBlob.Data["37"] = ((DateTime)searchResult.Properties["whenCreated"][0]).ToUniversalTime();
                            }

                            if (searchResult.Properties["userAccountControl"].Count > 0)
                            {
                                userInfoBlob.Data["35"] = (int)searchResult.Properties["userAccountControl"][0];
                            }

                            // Key 7 is set only when both the alpha code and the numeric code
                            // exist; for example c "XY" and countryCode 7 give "XY_7".
                            if (searchResult.Properties["countryCode"].Count > 0 && searchResult.Properties["c"].Count > 0)
                            {
                                userInfoBlob.Data["7"] = $"{(string)searchResult.Properties["c"][0]}_{(int)searchResult.Properties["countryCode"][0]}";
                            }

                            if (searchResult.Properties["department"].Count > 0)
                            {
                                userInfoBlob.Data["8"] = (string)searchResult.Properties["department"][0];
                            }

                            if (searchResult.Properties["physicalDeliveryOfficeName"].Count > 0)
                            {
                                userInfoBlob.Data["33"] = (string)searchResult.Properties["physicalDeliveryOfficeName"][0];
                            }

                            if (searchResult.Properties["lastLogonTimestamp"].Count > 0)
                            {
                                var lastLogonTimestampLong = (long)searchResult.Properties["lastLogonTimestamp"][0];
                                // Zero is skipped rather than converted, which would give the
                                // FILETIME epoch of 1601; the value is a count of 100 ns ticks
                                // that FromFileTimeUtc converts.
                                if (lastLogonTimestampLong > 0)
                                {
                                    userInfoBlob.Data["26"] = DateTime.FromFileTimeUtc(lastLogonTimestampLong).ToUniversalTime();
                                }
                            }

                            // Runs for all 15 names even when the Exchange list was not loaded; in
                            // that case no values come back and nothing is written.
                            for (var i = 1; i <= 15; i++)
                            {
                                var attName = $"extensionAttribute{i}";
                                if (searchResult.Properties[attName].Count > 0)
                                {
                                    userInfoBlob.Data[ExtAttrMap[attName]] = GetStringValue(searchResult.Properties, attName);
                                }
                            }

                            Guid? userOfficeId = null;
                            Resource userData = null;

                            // With ADAlternativeUPNMatch set, the on-premises UPN is never used
                            // for matching. A match found here also overwrites key 36 with the
                            // cloud UPN.
                            if (attrsControlContext != null && attrsControlContext.ADAlternativeUPNMatch)
                            {
                                if (!string.IsNullOrWhiteSpace(extextensionAttributeN))
                                {
                                    // Expects exactly "User_" followed by a GUID; the prefix check
                                    // is case-sensitive, and any other shape leaves userData null
                                    // with no trace.
                                    var token = extextensionAttributeN.Split(new char[] { '_' });
                                    if (token.Length == 2 && token[0] == "User" && !string.IsNullOrWhiteSpace(token[1]) &&
                                        Guid.TryParse(token[1], out var eeSourceGuid))
                                    {
                                        // The GUID is looked up as a cloud object id to find the
                                        // UPN that indexes officeUsers.
                                        if (context.UpnByOfficeId.TryGetValue(eeSourceGuid, out var upn))
                                        {
                                            if (!string.IsNullOrWhiteSpace(upn) && officeUsers != null)
                                            {
                                                officeUsers.TryGetValue(upn, out userData);
                                                // Key 36 is overwritten even if officeUsers has no
                                                // entry for that UPN, in which case userData stays
                                                // null.
                                                userInfoBlob.Data["36"] = upn;
                                            }
                                            else
                                            {
                                                PolicyManagerWindowsService.GetLog().Trace("ADAlternativeUPNMatch>>UpnByOfficeId {0} | userupn empty",
                                                    extextensionAttributeN);
                                            }
                                        }
                                        else
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace("ADAlternativeUPNMatch>>UpnByOfficeId {0} | Not Found", extextensionAttributeN);
                                        }
                                    }
                                }
                                else
                                {
                                    // Without an external id, the immutable id is tried: the
                                    // Base64 of the objectGUID bytes by default, or of the
                                    // consistency GUID when one was read.
                                    var adObjectGuidSrc = objectGuid.HasValue ? objectGuid.Value : Guid.Empty;
                                    var adObjectGuidStr = Convert.ToBase64String(adObjectGuidSrc.ToByteArray());

                                    if (msDSConsistencyGuidValue != null)
                                    {
                                        adObjectGuidStr = Convert.ToBase64String(msDSConsistencyGuidValue);
                                    }

                                    if (!string.IsNullOrWhiteSpace(adObjectGuidStr))
                                    {
                                        // do a lookup in the gather objects userIdByImmutableId
                                        if (context.OfficeIdByImmutableId.TryGetValue(adObjectGuidStr, out var officeObjectId))
                                        {
                                            if (context.UpnByOfficeId.TryGetValue(officeObjectId, out var upn))
                                            {
                                                if (!string.IsNullOrWhiteSpace(upn) && officeUsers != null)
                                                {
                                                    officeUsers.TryGetValue(upn, out userData);
                                                    userInfoBlob.Data["36"] = upn;
                                                }
                                                else
                                                {
                                                    PolicyManagerWindowsService.GetLog().Trace("ADAlternativeUPNMatch>>OfficeIdByImmutableId {0} | userupn empty",
                                                    adObjectGuidStr);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace("ADAlternativeUPNMatch>>OfficeIdByImmutableId {0} | Not Found", adObjectGuidStr);
                                        }
                                    }
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(userPrincipalName) && officeUsers != null)
                            {
                                officeUsers.TryGetValue(userPrincipalName, out userData);
                            }

                            // Cloud data is merged only when a match was found; otherwise the
                            // record gets Flags 0 and no office id.
                            if (userData != null)
                            {
                                //assignedLicenses
                                if (userData.CGraphProperties.ContainsKey("assignedLicenses") && licenseMap != null)
                                {
                                    // Only Resource elements with a skuId are considered; licenses
                                    // whose skuId is not a Guid, or not in the map, are dropped by
                                    // BuildAssignedLicense.
                                    var assignedLicenses = userData.CGraphProperties.GetCollection<IEnumerable<object>>("assignedLicenses");
                                    if (assignedLicenses != null)
                                    {
                                        AssignedLicense[] licenses = assignedLicenses
                                            .Where(a => a is Resource)
                                            .OfType<Resource>()
                                            .Where(a => a.CGraphProperties.ContainsKey("skuId"))
                                            .Select(a => BuildAssignedLicense(a, licenseMap))
                                            .Where(a => a != null)
                                            .ToArray();

                                        // An empty result is stored as null rather than an empty
                                        // array, for both the serialized licenses (key 39) and
                                        // their tokens (key 27).
                                        userInfoBlob.Data["39"] = licenses == null || licenses.Count() == 0
                                            ? null
                                            : licenses.Select(a => a.ToSerializedValue()).ToArray();
                                        userInfoBlob.Data["27"] = licenses == null || licenses.Count() == 0
                                            ? null
                                            : licenses.Select(a => a.Id).ToArray();
                                    }
                                }

                                //assignedPlans
                                if (userData.CGraphProperties.ContainsKey("assignedPlans") && licenseMap != null)
                                {
                                    var assignedPlans = userData.CGraphProperties.GetCollection<IEnumerable<object>>("assignedPlans");
                                    if (assignedPlans != null)
                                    {
                                        // Keeps only plans whose capabilityStatus equals "Enabled"
                                        // (ignoring case) and whose servicePlanId maps to a token;
                                        // key 1 gets null when none remain.
                                        var filteredPlans = assignedPlans
                                            .Where(a => a is Resource)
                                            .OfType<Resource>()
                                            .Where(a => a.CGraphProperties.ContainsKey("servicePlanId")
                                                     && a.CGraphProperties.ContainsKey("capabilityStatus")
                                                     && StringComparer.OrdinalIgnoreCase.Equals(a.CGraphProperties.Get<string>("capabilityStatus"), "Enabled"))
                                            .Select(a => BuildAssignedPlan(a, licenseMap))
                                            .Where(a => a != null)
                                            .ToArray();

                                        userInfoBlob.Data["1"] = filteredPlans.Length == 0 ? null : filteredPlans;
                                    }
                                }

                                // Runs for every matched cloud user and always sets key 42, even
                                // when no signInActivity is present.
                                CollectSignInActivity(userData, userInfoBlob);

                                // The office id comes only from a parseable "id" property, so a
                                // matched user without one still gets Flags 0.
                                if (userData.CGraphProperties.ContainsKey("id")
                                    && Guid.TryParse(userData.CGraphProperties.Get<string>("id"), out var officeGuid))
                                {
                                    userOfficeId = officeGuid;
                                }

                                if (userOfficeId.HasValue)
                                {
                                    userInfoBlob.Data["38"] =
                                        context.GetUserLicensingGroups(userOfficeId.Value)?.ToArray();
                                }
                            }

                            // objectGuid always has a value here, since it was set before any
                            // later step could fail.
                            var obj = new SaAdObjectInfo
                            {
                                ObjectGuid = objectGuid.Value,
                                OfficeGuid = userOfficeId,
                                Flags = userOfficeId.HasValue ? 1 : 0
                            };

                            obj.SetUserInfo(userInfoBlob);
                            result.Add(obj);
                        }
                        catch (Exception ex)
                        {
                            // Falls back to the DN when the failure happened before the GUID was
                            // parsed, for example on a missing objectGUID.
                            PolicyManagerWindowsService.GetLog().Trace("CollectAdUsers>> Collection user {0} failed:{1}",
                                objectGuid?.ToString() ?? distinguishedname, ex);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the search throws, so the LDAP connection objects are released
                // before the exception leaves the method.
                if (searcher != null)
                {
                    searcher.Dispose();
                    searcher = null;
                }

                if (dirEntry != null)
                {
                    dirEntry.Dispose();
                    dirEntry = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the serialized plan for one assignedPlans element, or null when servicePlanId is
        /// not a boxed Guid or its string form (lowercase, hyphenated) is not a key of licenseMap.
        /// </summary>
        private static string BuildAssignedPlan(Resource resource, Dictionary<string, string> licenseMap)
        {
            var servicePlanId = resource.CGraphProperties.Get<object>("servicePlanId");
            if (!(servicePlanId is Guid) || !licenseMap.TryGetValue(servicePlanId.ToString(), out var planToken))
            {
                return null;
            }

            // The date may be stored as a DateTimeOffset or a plain DateTime, so both are tried;
            // if neither is found, null is passed on as the date.
            var assignedDateTime =
                resource.CGraphProperties.GetDateTimeOffsetValue("assignedDateTime")?.ToUniversalTime();
            if (!assignedDateTime.HasValue)
            {
                var plainDateTime = resource.CGraphProperties.GetDateTimeValue("assignedDateTime")?.ToUniversalTime();
                if (plainDateTime.HasValue)
                {
                    // The DateTime was already converted to UTC, so the resulting offset is zero.
                    assignedDateTime = new DateTimeOffset(plainDateTime.Value);
                }
            }

            return AssignedPlan.GetSerializedValue(planToken, assignedDateTime);
        }

        /// <summary>
        /// Builds one license from an assignedLicenses element; disabledPlans must be a collection
        /// of Guid to be read at all.
        /// </summary>
        private static AssignedLicense BuildAssignedLicense(Resource resource, Dictionary<string, string> licenseMap)
        {
            var disabledPlansIds =
                resource.CGraphProperties.GetCollection<IEnumerable<Guid>>("disabledPlans")
                ?.Where(_ => true)
                .Select(a => a.ToString());
            // Disabled plans are resolved before the skuId check, but the result is only used when
            // the skuId maps.
            var disabledPlans = ResolveSkuIds(disabledPlansIds, licenseMap);
            var skuId = resource.CGraphProperties.Get<object>("skuId");
            // A skuId stored as a string rather than a Guid is rejected, just as an unmapped one
            // is.
            if (!(skuId is Guid) || !licenseMap.TryGetValue(skuId.ToString(), out var skuToken))
            {
                return null;
            }

            return new AssignedLicense
            {
                Id = skuToken,
                DisabledPlans = disabledPlans
            };
        }

        /// <summary>
        /// Maps IDs to tokens and drops those missing from licenseMap; for example three IDs with
        /// one mapped give a one-element array.
        /// </summary>
        private static string[] ResolveSkuIds(IEnumerable<string> skuIds, Dictionary<string, string> licenseMap)
        {
            if (skuIds == null)
            {
                return null;
            }

            var mapped = new List<string>();
            foreach (var skuId in skuIds)
            {
                if (licenseMap.TryGetValue(skuId, out var token))
                {
                    mapped.Add(token);
                }
            }

            // Null stands for "none", both for null input and when nothing mapped.
            return mapped.Count == 0 ? null : mapped.ToArray();
        }

        /// <summary>
        /// Builds records from cloud users alone, with each record's ObjectGuid and OfficeGuid both
        /// set to the cloud id. A null context or null user set gives an empty result.
        /// </summary>
        public Dictionary<Guid, SaAdObjectInfo> CollectOfficeUsersEx(AnalyticsContext context)
        {
            var result = new Dictionary<Guid, SaAdObjectInfo>();
            if (context == null)
            {
                return result;
            }

            var officeUsers = context.OfficeUsers;
            var licenseMap = context.LicenseMap;
            PolicyManagerWindowsService.GetLog().Trace("CollectOfficeUsersEx>>Count:{0}", officeUsers?.Count);

            if (officeUsers == null)
            {
                return result;
            }

            // Loaded once per call and shared by every user below.
            var countryMaps = GetCountryMap();

            foreach (Resource officeUser in officeUsers.Values)
            {
                // Users whose id is not a GUID are traced and skipped, since the GUID is the
                // result key.
                var objectId = officeUser.CGraphProperties.GetStringValue("id");
                if (!Guid.TryParse(objectId, out var objectGuid))
                {
                    PolicyManagerWindowsService.GetLog().Trace("CollectOfficeUsersEx>>Unable to parse object id: {0}", objectId);
                    continue;
                }

                var userInfoBlob = new JsonBlobStore { Id = "UserInfo" };
                userInfoBlob.Data["36"] = officeUser.CGraphProperties.GetStringValue("UserPrincipalName");
                userInfoBlob.Data["9"] = officeUser.CGraphProperties.GetStringValue("DisplayName");
                // No cn exists in cloud data, so DisplayName fills both key 9 and key 4.
                userInfoBlob.Data["4"] = officeUser.CGraphProperties.GetStringValue("DisplayName");

                // As in BuildAssignedPlan, a DateTimeOffset is tried first, then a plain DateTime;
                // if neither is present, key 37 is set to null.
                var createdDateTime =
                    officeUser.CGraphProperties.GetDateTimeOffsetValue("CreatedDateTime")?.ToUniversalTime();
                if (!createdDateTime.HasValue)
                {
                    var plainCreatedDateTime = officeUser.CGraphProperties.GetDateTimeValue("CreatedDateTime")?.ToUniversalTime();
                    if (plainCreatedDateTime.HasValue)
                    {
                        createdDateTime = new DateTimeOffset(plainCreatedDateTime.Value);
                    }
                }

                userInfoBlob.Data["37"] = createdDateTime;

                string country = null;
                var countryName = officeUser.CGraphProperties.GetStringValue("Country");
                // A known country name becomes the "alpha2_number" form used by the AD path; an
                // unknown, blank or missing name is stored as given.
                if (string.IsNullOrWhiteSpace(countryName) || countryMaps?.ByName == null || !countryMaps.ByName.TryGetValue(countryName, out country))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Country not found: {0}", countryName);
                    country = countryName;
                }

                userInfoBlob.Data["7"] = country;

                // Fills key 35, the AD userAccountControl slot: enabled gives 512, while false or
                // a missing value gives 514.
                long baseAccountControl = officeUser.CGraphProperties.GetBoolValue("accountEnabled") == true ? 512 : 514;
                userInfoBlob.Data["35"] = baseAccountControl;

                userInfoBlob.Data["5"] = officeUser.CGraphProperties.GetStringValue("CompanyName");
                userInfoBlob.Data["3"] = officeUser.CGraphProperties.GetStringValue("City");
                userInfoBlob.Data["33"] = officeUser.CGraphProperties.GetStringValue("OfficeLocation");
                userInfoBlob.Data["8"] = officeUser.CGraphProperties.GetStringValue("Department");

                // Set for every cloud user; unlike the AD path, this does not depend on a license
                // or match being found.
                userInfoBlob.Data["38"] =
                    context.GetUserLicensingGroups(objectGuid)?.ToArray();
                //assignedLicenses
                if (officeUser.CGraphProperties.ContainsKey("assignedLicenses"))
                {
                    var assignedLicenses = officeUser.CGraphProperties.GetCollection<IEnumerable<object>>("assignedLicenses");
                    if (assignedLicenses != null)
                    {
                        // licenseMap is passed on without the null check the AD path makes.
                        AssignedLicense[] licenses = assignedLicenses
                            .Where(a => a is Resource)
                            .OfType<Resource>()
                            .Where(a => a.CGraphProperties.ContainsKey("skuId"))
                            .Select(a => BuildAssignedLicense(a, licenseMap))
                            .Where(a => a != null)
                            .ToArray();

                        userInfoBlob.Data["39"] = licenses == null || licenses.Count() == 0
                            ? null
                            : licenses.Select(a => a.ToSerializedValue()).ToArray();
                        userInfoBlob.Data["27"] = licenses == null || licenses.Count() == 0
                            ? null
                            : licenses.Select(a => a.Id).ToArray();
                    }
                }

                //assignedPlans
                if (officeUser.CGraphProperties.ContainsKey("assignedPlans"))
                {
                    var assignedPlans = officeUser.CGraphProperties.GetCollection<IEnumerable<object>>("assignedPlans");
                    if (assignedPlans != null)
                    {
                        var filteredPlans = assignedPlans
                            .Where(a => a is Resource)
                            .OfType<Resource>()
                            .Where(a => a.CGraphProperties.ContainsKey("servicePlanId")
                                     && a.CGraphProperties.ContainsKey("capabilityStatus")
                                     && StringComparer.OrdinalIgnoreCase.Equals(a.CGraphProperties.Get<string>("capabilityStatus"), "Enabled"))
                            .Select(a => BuildAssignedPlan(a, licenseMap))
                            .Where(a => a != null)
                            .ToArray();

                        userInfoBlob.Data["1"] = filteredPlans.Length == 0 ? null : filteredPlans;
                    }
                }

                CollectSignInActivity(officeUser, userInfoBlob);

                // Flags 1 and Tag "1" mark a cloud-sourced record; the AD path never sets Tag.
                var obj = new SaAdObjectInfo
                {
                    ObjectGuid = objectGuid,
                    OfficeGuid = objectGuid,
                    Flags = 1L,
                    Tag = "1"
                };

                obj.SetUserInfo(userInfoBlob);
                // Indexing rather than Add means a repeated id keeps the last user.
                result[objectGuid] = obj;
            }

            return result;
        }

        #region HelperMethods


        /// <summary>
        /// Returns the first value of an attribute as a string; callers must first make sure it has
        /// at least one value.
        /// </summary>
        private static string GetStringValue(ResultPropertyCollection rpc, string attributeName)
        {
            ResultPropertyValueCollection col = rpc[attributeName];
            if (col == null || col[0] == null)
            {
                return null;
            }

            Type type = col[0].GetType();
            // An array value is decoded as UTF-8 only if it is a byte[]; any other array type
            // returns null.
            if (type.IsArray)
            {
                var attrValue = col[0] as byte[];
                return attrValue != null ? Encoding.UTF8.GetString(attrValue) : null;
            }

            return col[0].ToString();
        }

        /// <summary>
        /// Copies the last interactive and non-interactive sign-in times when a signInActivity
        /// resource exists, and records whether sign-in data was available.
        /// </summary>
        private static void CollectSignInActivity(Cyverex.Graph.PowerShell.Model.Resource officeUser, JsonBlobStore jsonBlob)
        {
            if (officeUser.CGraphProperties.ContainsKey("signInActivity"))
            {
                var signInActivity = officeUser.CGraphProperties.Get<Cyverex.Graph.PowerShell.Model.Resource>("signInActivity");
                if (signInActivity != null)
                {
                    var lastSignInDateTime =
                        signInActivity.CGraphProperties.GetDateTimeOffsetValue("lastSignInDateTime");

                    var lastNonInteractiveSignInDateTime =
                        signInActivity.CGraphProperties.GetDateTimeOffsetValue("lastNonInteractiveSignInDateTime");

                    // Either time may be null when the sign-in resource lacks it, and it is stored
                    // as null.
                    jsonBlob.Data["40"] = lastSignInDateTime;
                    jsonBlob.Data["41"] = lastNonInteractiveSignInDateTime;
                }
            }

            // Set to 1 only when the flag is exactly true; false or missing gives 0.
            jsonBlob.Data["42"] = (officeUser.CGraphProperties.GetBoolValue("CyverexSigninActivityAvailable") == true) ? 1 : 0;
        }

        #endregion
    }
}
