/*
 * Works out what an administrator may do by merging stored roles and attribute policies that name
 * the caller or one of the caller's groups into one RolesAccessList. GetRolesDefinition builds two
 * shared maps from the database: trustee id to merged role, and trustee id to the attribute
 * policies naming it. It keeps them until ClearCache sets them back to null and rebuilds them.
 * Each GetAccessList overload first copies both maps through CopyMaps, so it can merge outside the
 * static Sync lock. It answers from a bounded per-user cache when it can. On a miss it combines
 * matching roles, policies, scoped web-query and action permissions and forced web forms, then
 * stores the result with its time, removing the oldest entry when the cache is full.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Security;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace Cyverex.PolicyManager.AccessCheck
{
    /// <summary>
    /// Every map lives in a static field, so all instances share one role map, one policy map and
    /// one per-user cache, guarded by the single static Sync object. Only the DbManager belongs to
    /// the instance, so after a flush the maps come from the database of whichever instance asks
    /// first.
    /// </summary>
    internal class RolesManager
    {
        /// <summary>
        /// Lock for every static map below. Monitor locks are reentrant, which lets ClearCache and
        /// CopyMaps call GetRolesDefinition while they already hold it.
        /// </summary>
        static object Sync = new object();
        /// <summary>
        /// Upper bound on per-user cache entries. It starts at 100 and is overwritten from the
        /// AuthUserCacheSize app setting when a GetAccessList lookup creates the per-user cache:
        /// the first lookup, and the first lookup after ClearCache.
        /// </summary>
        static int _usersCacheSize = 100;
        /// <summary>
        /// Source of roles, attribute policies, rules and settings. It is read when the maps are
        /// built and again on every per-user cache miss.
        /// </summary>
        private DbManager _dbManager;
        /// <summary>
        /// Role map from trustee id text, either a SID string or a Microsoft 365 object id, to that
        /// trustee's merged RolesAccessList, with keys compared case-insensitively. Null means not
        /// built yet; GetRolesDefinition fills it.
        /// </summary>
        static Dictionary<string, RolesAccessList> _mapPlanarAccessList;

        /// <summary>
        /// Per-user result cache: a key made from the caller's identity and groups, mapped to the
        /// merged list and the local time it was stored. A hit does not refresh the time, so
        /// eviction removes the entry stored longest ago, however often it is used.
        /// </summary>
        static Dictionary<string, KeyValuePair<RolesAccessList, DateTime>> _mapFinalPlanarAccessList;
        /// <summary>
        /// Policy map from trustee id text to one AttributePolicyTrusteeInfo for each trustee-bound
        /// policy that names that trustee. GetRolesDefinition builds it before the role map.
        /// </summary>
        static Dictionary<string, List<AttributePolicyTrusteeInfo>> _mapPlanarPolicyList;
        /// <summary>
        /// Self-service rule ids, loaded once by GetSelfServiceRulesIds; ClearCache does not reset
        /// this field.
        /// </summary>
        static List<Guid> _lstSelfServiceIds = null;

        static Guid _ssRuleMyProfile = new Guid("ff000000-ffff-0000-0000-000000000003");

        /// <summary>
        /// The maps are not built here. The first call to GetRolesDefinition, CopyMaps or
        /// ClearCache builds them.
        /// </summary>
        public RolesManager(DbManager dbManager)
        {
            _dbManager = dbManager;
        }

        //Flush cache
        public void ClearCache()
        {
            // The whole flush runs under Sync, so a concurrent CopyMaps never copies a
            // half-cleared map.
            lock (Sync)
            {
                if (_mapPlanarAccessList != null)
                {
                    _mapPlanarAccessList.Clear();
                }
                // Setting the field to null, and not only clearing it, is what makes
                // GetRolesDefinition rebuild the map, because it rebuilds only a map that is null.
                _mapPlanarAccessList = null;

                if (_mapFinalPlanarAccessList != null)
                {
                    _mapFinalPlanarAccessList.Clear();
                }
                // Dropping the per-user cache discards every cached result. The next GetAccessList
                // recreates it and reads AuthUserCacheSize again.
                _mapFinalPlanarAccessList = null;

                if (_mapPlanarPolicyList != null)
                {
                    _mapPlanarPolicyList.Clear();
                }
                _mapPlanarPolicyList = null;

                // Rebuilds the role and policy maps straight away inside the same lock, so the
                // database is read during the flush rather than on the next access check.
                GetRolesDefinition();
            }
        }

        /// <summary>
        /// Copies the role map and the policy map under Sync, so an access check reads its own copies while
        /// ClearCache may run.
        /// </summary>
        private void CopyMaps(out Dictionary<string, RolesAccessList> accessMap, out Dictionary<string, List<AttributePolicyTrusteeInfo>> policyMap)
        {
            // Both copies are taken under one lock, so they come from the same build of the two
            // maps.
            lock (Sync)
            {
                // GetRolesDefinition runs first and builds both maps if they are null, so
                // _mapPlanarPolicyList is set before the next line copies it. Copying it first
                // after a flush would pass null to the Dictionary copy constructor, which throws
                // ArgumentNullException.
                accessMap = new Dictionary<string, RolesAccessList>(GetRolesDefinition());
                policyMap = new Dictionary<string, List<AttributePolicyTrusteeInfo>>(_mapPlanarPolicyList);
            }
        }

        /// <summary>
        /// Writes every merged role of the given copy of the role map to the trace log.
        /// </summary>
        private void Dump(Dictionary<string, RolesAccessList> accessMap)
        {
            foreach (var role in accessMap)
            {
                RolesAccessList ral = role.Value;
                PolicyManagerWindowsService.GetLog().Trace("GetRolesDefinition - key:{0}, Type:{1}", role.Key, ral.RoleType);
                foreach (string s in ral.AllowedExtensions)
                {
                    PolicyManagerWindowsService.GetLog().Trace("GetRolesDefinition - Ext:{0}", s);
                }
                foreach (Guid r in ral.AllowedRules)
                {
                    PolicyManagerWindowsService.GetLog().Trace("GetRolesDefinition - RuleIds:{0}", r);
                }
                // Entries created by the roles loop in GetRolesDefinition leave
                // AllowedRulesRestrcitions unset, so it is tested for null before its count is
                // logged.
                if (ral.AllowedRulesRestrcitions != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("GetRolesDefinition - AllowedRulesRestrcitions. Count: {0}", ral.AllowedRulesRestrcitions.Count);
                    foreach (var r in ral.AllowedRulesRestrcitions)
                    {
                        if (r.Value != null)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("GetRolesDefinition - AllowedRulesRestrcitions: Rule:{0}, IsHidden:{1}, IsReadonly:{2}, IsRequired:{3}",
                                r.Key,
                                string.Join(",", r.Value.IsHidden),
                                string.Join(",", r.Value.IsReadOnly),
                                string.Join(",", r.Value.IsRequired));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the per-user cache key by appending, with no separators: the Microsoft 365 object
        /// id, that identity's group ids in sorted order, the Windows SID, then that identity's
        /// group names sorted ordinally ignoring case. Sorting makes the key independent of the
        /// order the groups arrive in, so groups {g2, g1} and {g1, g2} give the same text. The
        /// method returns null only when both identities are null.
        /// </summary>
        static string GetCacheKey(Ms365Identity ms365Identity, WinIdentity winIdentity)
        {
            if (ms365Identity == null
                && winIdentity == null)
            {
                return null;
            }
            var sb = new StringBuilder();

            if (ms365Identity != null)
            {
                sb.Append(ms365Identity.ObjectId.ToString());
                if (ms365Identity.MemberOfGroups != null)
                {
                    // Sorts a new list, so the identity's own group collection is not reordered.
                    var l = new List<Guid>(ms365Identity.MemberOfGroups);
                    l.Sort();
                    foreach (Guid a in l)
                    {
                        sb.Append(a.ToString());
                    }
                }
            }

            if (winIdentity != null)
            {
                if (winIdentity.Sid != null)
                {
                    sb.Append(winIdentity.Sid);
                }
                if (winIdentity.MemberOfGroups != null)
                {
                    // Groups are turned into text first, so the case-insensitive ordinal comparer
                    // can order them.
                    var l = winIdentity.MemberOfGroups.Select(a =>
                            a.ToString()).ToList();
                    l.Sort(StringComparer.OrdinalIgnoreCase);
                    foreach (var a in l)
                    {
                        sb.Append(a.ToString());
                    }
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// Builds the merged access list for a caller with a Microsoft 365 identity, a Windows
        /// identity or both. A cached result for the same identity and groups is returned as is.
        /// Otherwise the method merges trustee-free attribute policies with the policies and roles
        /// whose trustee is the caller or one of its groups. It then adds scoped web-query and
        /// action permissions and forced web forms, caches the result and returns it. It returns
        /// null when the principal carries neither identity.
        /// </summary>
        public RolesAccessList GetAccessList(AdminPrincipal adminPrincipal)
        {
            // Copying first gives the merge below stable maps even if ClearCache replaces the
            // shared ones meanwhile. The copy is made even when the answer then comes from the
            // per-user cache.
            CopyMaps(out var accessMap, out var policyMap);

            // The full role dump is written only when trace logging and the extended debug level
            // are both on, since it logs every role, extension, rule and restriction.
            if (PolicyManagerWindowsService.GetLog().IsTraceEnabled
                && PolicyManagerWindowsService.IsExtenedDebugLevel())
            {
                Dump(accessMap);
            }

            var ms365Identity = adminPrincipal.GetMs365Identity();
            var winIdentity = adminPrincipal.GetWinIdentity();
            // Returning here, before any cache work, keeps a null key out of the per-user cache;
            // GetCacheKey returns null only in this case.
            if (ms365Identity == null
                && winIdentity == null)
            {
                return null;
            }

            var oid = ms365Identity?.ObjectId;
            // The group sequences are turned into lists once, because the policy and role steps
            // below run Contains on them for every map entry.
            var ms365groupSids = ms365Identity?.MemberOfGroups?.ToList();
            var sid = winIdentity?.Sid;
            var onPremgroupSids = winIdentity?.MemberOfGroups?.ToList();

            bool isExtractLogEnabled = PolicyManagerWindowsService.GetLog().IsTraceEnabled 
                && PolicyManagerWindowsService.IsExtenedDebugLevel();

            if (isExtractLogEnabled)
            {
                PolicyManagerWindowsService.GetLog().Trace("GetAccessList-Ms365Id - {0}", oid);
                if (ms365groupSids != null && ms365groupSids.Count() > 0)
                {
                    foreach (var a in ms365groupSids)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("GetAccessList-Ms365GroupId - {0}", a);
                    }
                }
                PolicyManagerWindowsService.GetLog().Trace("GetAccessList-OnPremSid - {0}", sid);

                if (onPremgroupSids != null)
                {
                    foreach (var a in onPremgroupSids)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("GetAccessList-OnPremGroupSid - {0}", a);
                    }
                }
            }

            // The key depends only on object id, SID and group membership, so two principals with
            // the same values share one cached result.
            var cacheUserKey = GetCacheKey(ms365Identity, winIdentity);

            if (isExtractLogEnabled)
            {
                PolicyManagerWindowsService.GetLog().Trace("GetAccessList-CacheKey - {0}", cacheUserKey);
            }

            lock (Sync)
            {
                //Special memory caching.
                if (_mapFinalPlanarAccessList == null)
                {
                    // The per-user cache is created lazily, and the size setting is read only at
                    // this moment. A non-numeric AuthUserCacheSize makes Convert.ToInt32 throw out
                    // of this call.
                    _mapFinalPlanarAccessList = new Dictionary<string,
                        KeyValuePair<RolesAccessList, DateTime>>();
                    var cacheSizeText = ConfigurationManager.AppSettings["AuthUserCacheSize"];
                    if (!string.IsNullOrWhiteSpace(cacheSizeText))
                    {
                        _usersCacheSize = Convert.ToInt32(cacheSizeText);
                    }
                    PolicyManagerWindowsService.GetLog().Trace("_usersCacheSize - {0}", _usersCacheSize);
                }
                
                // A hit returns the stored list without rebuilding. The stored time is not
                // updated, so a frequently used entry can still be the next one evicted.
                if (_mapFinalPlanarAccessList.ContainsKey(cacheUserKey))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Use cache value - {0}", cacheUserKey);
                    var kp = _mapFinalPlanarAccessList[cacheUserKey];
                    return kp.Key;
                }
            }


            // Starting point of the merge: no role bits, and empty sets and lists that the steps
            // below add to. The extension set ignores case, so the same extension from two roles
            // is kept once. O365Identity stays Guid.Empty when there is no Microsoft 365 identity.
            var defaultHolder = new RolesAccessList()
            {
                Identity = sid,
                O365Identity = !oid.HasValue ? Guid.Empty : oid.Value,
                AllowedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                AllowedRules = new HashSet<Guid>(),
                RoleType = RoleTypeEnum.NoRoles,
                AllowedRulesRestrcitions = new Dictionary<Guid, RulesRestrcitions>(),
                ScopedAllowedRulesList = new List<ScopedAllowedRules>(),
                AttributePolicies = new  AttributePolicyHolder() {AttributePolies = new List<AttributePolicySectionData>()}
            };

            // Attribute policies are read from the database on every cache miss. Policies with
            // UseTrusteesRule false are added for every caller without the serialized-text check
            // used below. A trustee-bound policy with the same definition is then found by that
            // check and is not added again.
            var apretn = _dbManager.GetAttributePolicyInfo();
            if (apretn != null && apretn.AttributePolies != null && apretn.AttributePolies.Count > 0)
            {
                foreach (var rp in apretn.AttributePolies)
                {
                    if (rp.UseTrusteesRule == false)
                    {
                        //special case for no user policy - apply any way without user or group name
                        var c = new AttributePolicySectionData()
                        {
                            AttributePolicyDefinition = rp.AttributePolicyDefinition
                        };
                        defaultHolder.AttributePolicies.AttributePolies.Add(c);
                    }
                }
            }

            //1. Find all direct policies - attributes
            if (ms365Identity != null)
            {
                // A policy entry matches when it is a group entry (no Windows Identity, non-empty
                // object id) whose object id is among the caller's Microsoft 365 groups, or when
                // its object id equals the caller's own. Because && binds tighter than ||, the
                // second test stands alone and does not require Identity to be null.
                foreach (var kp in policyMap)
                {
                    foreach (var attributePolicyTrusteeInfo in kp.Value)
                    {
                        if (attributePolicyTrusteeInfo.Identity == null
                            && attributePolicyTrusteeInfo.O365Identity != Guid.Empty
                            && ms365groupSids != null
                            && ms365groupSids.Contains(attributePolicyTrusteeInfo.O365Identity)
                            || defaultHolder.O365Identity == attributePolicyTrusteeInfo.O365Identity)
                        {
                            if (attributePolicyTrusteeInfo.AttributePoliciesData != null)
                            {
                                var c = new AttributePolicySectionData()
                                {
                                    AttributePolicyDefinition = attributePolicyTrusteeInfo.
                                        AttributePoliciesData.AttributePolicyDefinition
                                };
                                // Duplicates are found by serializing the candidate and each entry
                                // already in the list and comparing the text ordinally. Two
                                // policies therefore count as the same when their definitions
                                // serialize identically, and every check reserializes the whole
                                // list.
                                string txtFind = SerializeHelper.Serialize(c);
                                if (defaultHolder.AttributePolicies.AttributePolies.Find(oz => string.Compare(
                                    SerializeHelper.Serialize(oz), txtFind, StringComparison.Ordinal) == 0) == null)
                                {
                                    defaultHolder.AttributePolicies.AttributePolies.Add(c);
                                }
                            }

                            //no users roles inside
                        }
                    }
                }
            }

            // On-premises policies are considered only when the Windows identity has a group list.
            // An entry matches when its Identity is one of those groups or is the caller's own
            // SID.
            if (winIdentity != null && onPremgroupSids != null)
            {
                foreach (var kp in policyMap)
                {
                    foreach (AttributePolicyTrusteeInfo attributePolicyTrusteeInfo
                        in kp.Value)
                    {
                        if (attributePolicyTrusteeInfo.Identity != null
                        && ((onPremgroupSids != null 
                            && onPremgroupSids.Contains(attributePolicyTrusteeInfo.Identity))
                            || defaultHolder.Identity == attributePolicyTrusteeInfo.Identity))
                        {
                            if (attributePolicyTrusteeInfo.AttributePoliciesData != null)
                            {
                                var c = new AttributePolicySectionData()
                                {
                                    AttributePolicyDefinition =
                                        attributePolicyTrusteeInfo.AttributePoliciesData.AttributePolicyDefinition
                                };
                                string txtFind = SerializeHelper.Serialize(c);
                                if (defaultHolder.AttributePolicies.AttributePolies.Find(oz => string.Compare(
                                    SerializeHelper.Serialize(oz), txtFind, StringComparison.Ordinal) == 0) == null)
                                {
                                    defaultHolder.AttributePolicies.AttributePolies.Add(c);
                                }
                            }
                        }
                    }
                }
            }


            //2. Find O365 roles
            if (ms365Identity != null)
            {
                // Role entries with a non-empty O365Identity match when that id is the caller's
                // object id or one of its Microsoft 365 groups. Each match adds its rules, its
                // scoped rule sets (deduplicated by serialized text) and its extensions, so a
                // caller matching two roles gets the union of both.
                foreach (var kp in accessMap)
                {
                    var accessList = kp.Value;

                    if (accessList.O365Identity != Guid.Empty)
                    {
                        if (ms365groupSids != null
                        && ms365groupSids.Contains(accessList.O365Identity)
                        || defaultHolder.O365Identity == accessList.O365Identity)
                        {
                            // RoleType is combined with |=, so the result keeps the role bits of
                            // every matched role.
                            defaultHolder.RoleType |= accessList.RoleType;
                            foreach (var rs in accessList.AllowedRules)
                            {
                                defaultHolder.AllowedRules.Add(rs);
                            }
                            if (accessList.ScopedAllowedRulesList != null)
                            {
                                foreach (var c  in accessList.ScopedAllowedRulesList)
                                {
                                    string txtFind = SerializeHelper.Serialize(c);
                                    if (defaultHolder.ScopedAllowedRulesList.Find(x => string.Compare(
                                        SerializeHelper.Serialize(x), txtFind, StringComparison.Ordinal) == 0) == null)
                                    {
                                        defaultHolder.ScopedAllowedRulesList.Add(c);
                                    }
                                }
                            }
                            foreach (var s in accessList.AllowedExtensions)
                            {
                                defaultHolder.AllowedExtensions.Add(s);
                            }
                        }
                    }
                }
            }

            //2. Find on-prem roles
            if (winIdentity != null)
            {
                // Same merge for role entries keyed by a Windows identity. Unlike the on-premises
                // policy step, this one also runs when the Windows identity has no group list, and
                // then matches on the caller's SID alone.
                foreach (var kp in accessMap)
                {
                    var accessList = kp.Value;
                    if (accessList.Identity != null)
                    {
                        if (onPremgroupSids != null
                            && onPremgroupSids.Contains(accessList.Identity)
                            || defaultHolder.Identity == accessList.Identity)
                        {
                            defaultHolder.RoleType |= accessList.RoleType;
                            foreach (var rs in accessList.AllowedRules)
                            {
                                defaultHolder.AllowedRules.Add(rs);
                            }
                            if (accessList.ScopedAllowedRulesList != null)
                            {
                                foreach (var c in accessList.ScopedAllowedRulesList)
                                {
                                    string txtFind = SerializeHelper.Serialize(c);
                                    if (defaultHolder.ScopedAllowedRulesList.Find(x => string.Compare(
                                        SerializeHelper.Serialize(x), txtFind, StringComparison.Ordinal) == 0) == null)
                                    {
                                        defaultHolder.ScopedAllowedRulesList.Add(c);
                                    }
                                }
                            }
                            foreach (var s in accessList.AllowedExtensions)
                            {
                                defaultHolder.AllowedExtensions.Add(s);
                            }
                        }
                    }
                }
            }

            //Find all
            var lstAll = new List<ScopeActionInfo>();

            //Find web queries
            var visibleWebRules = new HashSet<Guid>();

            // Every rule object returned must be a PSQueryPolicyRule; any other type makes the
            // cast throw InvalidCastException.
            var rules = _dbManager.GetRulesObj();

            var rules2 = new List<PSQueryPolicyRule>();
            foreach (var r in rules)
            {
                rules2.Add((PSQueryPolicyRule)r);
            }

            // As used below, the helper's WebRulesByLabels maps a label key to web query ids, and
            // WebRulestoActions maps a web query id to its action ids.
            var wfh = new AttributePolicyHelprer(rules2, true);

            // Scoped permissions are worked out only when at least one matched role brought a
            // ScopedAllowedRules, which the roles map holds only for definitions with attribute
            // security definitions.
            if (defaultHolder.ScopedAllowedRulesList != null
                && defaultHolder.ScopedAllowedRulesList.Count > 0)
            {
                //Step #1: Find visible & restrcited Web rules
                //Находим только видимые фильтры с которыми можно работать
                //Также мы выявляем какие действия доступны в browse box - выбрать
                foreach (var lr in defaultHolder.ScopedAllowedRulesList)
                {
                    // The disabled pickers are copied into a new set for each scoped entry, and
                    // that set is shared by every ScopeActionInfo built from the entry.
                    var disabledPickers = new HashSet<Guid>();
                    if (lr.DisabledPickers != null)
                    {
                        foreach (var p in lr.DisabledPickers)
                        {
                            disabledPickers.Add(p);
                        }
                    }

                    if (lr.AttributeSecurityDefinition != null && lr.AttributeSecurityDefinition.Count > 0)
                    {
                        // The hidden and read-only sets are created once per scoped entry, not per
                        // definition. They therefore collect properties from all of the entry's
                        // definitions, and every ScopeActionInfo built from the entry holds the
                        // same two sets.
                        var hsUserReadOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var hsUserHidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var rules4 in lr.AttributeSecurityDefinition)
                        {

                            var attributesInfo = rules4.AttributesInfo;
                            if (attributesInfo != null)
                            {
                                foreach (var attr in attributesInfo)
                                {
                                    if (attr.AttributeSecurity != null)
                                    {
                                        if (attr.AttributeSecurity.IsHidden)
                                        {
                                            hsUserHidden.Add(attr.PropertyId);
                                        }
                                        if (attr.AttributeSecurity.IsReadOnly)
                                        {
                                            hsUserReadOnly.Add(attr.PropertyId);
                                        }
                                    }
                                }
                            }

                            //Filters
                            var pass1 = new HashSet<Guid>();
                            var pass2 = new HashSet<Guid>();
                            // A web query is visible when its label is allowed (AllAdminUnits, or
                            // the label is in AdminUnit) and the query itself is allowed
                            // (AllWebQueries, or the id is in WebQueries). For example, if label
                            // L1 maps to queries Q1 and Q2, and the definition has AdminUnit {L1}
                            // and WebQueries {Q2}, only Q2 enters pass1.
                            foreach (var kp in wfh.WebRulesByLabels)
                            {
                                //Есть ли видимые  конкретно лейблы?
                                if (rules4.AllAdminUnits || rules4.AdminUnit.Contains(kp.Key))
                                {
                                    foreach (var webQueryId in kp.Value)
                                    {
                                        //Есть ли видимые конкретные фильтры?
                                        if (rules4.AllWebQueries || rules4.WebQueries.Contains(webQueryId))
                                        {
                                            pass1.Add(webQueryId);
                                            visibleWebRules.Add(webQueryId);
                                        }
                                    }
                                }
                            }

                            //Actions
                            foreach (var webQueryId in pass1)
                            {
                                // Only actions of queries that passed the filter step are
                                // considered, so an allowed action whose query is not visible is
                                // dropped. Continuing the example: with WebRulestoActions[Q2] =
                                // {A1, A2} and AllActions set, pass2 is {A1, A2}, and
                                // visibleWebRules gains Q2, A1 and A2.
                                if (wfh.WebRulestoActions.ContainsKey(webQueryId))
                                {
                                    //Есть ли видимые кнконкретные действия API (процедуры)?
                                    foreach (var actionId in wfh.WebRulestoActions[webQueryId])
                                    {
                                        if (rules4.AllActions || rules4.Actions.Contains(actionId))
                                        {
                                            pass2.Add(actionId);
                                            visibleWebRules.Add(actionId);
                                        }
                                    }
                                }
                            }

                            // One ScopeActionInfo is made per attribute security definition and
                            // records what that definition exposes. The whole list becomes
                            // ScopeRecordsInfo.
                            var scopeActionInfo = new ScopeActionInfo()
                            {
                                WebQueries = pass1,
                                Actions = pass2,
                                DisabledPickers = disabledPickers,
                                IsHidden = hsUserHidden,
                                IsReadOnly = hsUserReadOnly
                            };
                            lstAll.Add(scopeActionInfo);
                        }
                    }
                }
            }

            //Step #2: End
            foreach (var r in visibleWebRules)
            {
                // Every visible web query and action id joins AllowedRules, on top of the rules
                // merged from roles.
                defaultHolder.AllowedRules.Add(r);
            }


            //Force Web forms
            var allForms = rules2.Where(x => x.WebFormDefinition != null
                && x.WebFormDefinition.Flags == RulesFlagsEnum.ExtendedFilter).ToList();

            // Rules whose web form carries the ExtendedFilter flag are added to AllowedRules for
            // every caller, whatever roles they hold.
            foreach (var f in allForms)
            {
                defaultHolder.AllowedRules.Add(f.RuleId);
            }


            // Assigned after the loops, so it holds the records from every scoped entry.
            defaultHolder.ScopeRecordsInfo = lstAll;

            // The result is stored under the lock. The cache is created again here if ClearCache
            // set it to null while this call was building; in that case AuthUserCacheSize is not
            // read again and the current size stays.
            lock (Sync)
            {
                if (_mapFinalPlanarAccessList == null)
                {
                    _mapFinalPlanarAccessList = new
                        Dictionary<string, KeyValuePair<RolesAccessList, DateTime>>();
                }

                // When the cache holds exactly _usersCacheSize entries, the entry with the
                // earliest stored time is removed before the new one is added. For example, with a
                // size of 2 and entries stored at 10:00 and 10:05, adding a third removes the
                // 10:00 entry. Values carries no keys, so the key is recovered by scanning for the
                // pair with the same list and time.
                if (_mapFinalPlanarAccessList.Count == _usersCacheSize)
                {
                    //ищем минимальный контейнер
                    var minContainer = _mapFinalPlanarAccessList.Values.OrderBy(o => o.Value)
                        .FirstOrDefault();
                    // FirstOrDefault yields a default pair with a null list only when the cache is
                    // empty, and then nothing is removed.
                    if (minContainer.Key != null)
                    {
                        //ищем кем был занят
                        string userMinimumProvider = string.Empty;
                        foreach (var container2 in _mapFinalPlanarAccessList)
                        {
                            if (container2.Value.Key == minContainer.Key)
                            {
                                if (container2.Value.Value == minContainer.Value)
                                {
                                    userMinimumProvider = container2.Key;
                                    break;
                                }
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(userMinimumProvider))
                        {
                            //Удаляем
                            _mapFinalPlanarAccessList.Remove(userMinimumProvider);
                        }
                    }

                }

                // Indexer assignment replaces any entry already stored under this key. If two
                // calls build the same caller's list at once, the later store overwrites the
                // earlier one and nothing throws.
                _mapFinalPlanarAccessList[cacheUserKey] = new
                    KeyValuePair<RolesAccessList, DateTime> (defaultHolder, DateTime.Now);
            }

            return defaultHolder;
        }


        /// <summary>
        /// Builds the merged access list for a Windows caller given as a SID and its token groups.
        /// It uses the same cache, merge and scope steps as the AdminPrincipal overload, then adds
        /// a self-service check at the end. It returns null for a null SID.
        /// </summary>
        public RolesAccessList GetAccessList
            (SecurityIdentifier userSid, IEnumerable<IdentityReference> groups)
        {
            // The maps are copied, and dumped under extended trace, before the null check, so a
            // call with a null SID still makes both copies.
            CopyMaps(out var accessMap, out var policyMap);

            if (PolicyManagerWindowsService.GetLog().IsTraceEnabled
                && PolicyManagerWindowsService.IsExtenedDebugLevel())
            {
                Dump(accessMap);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetAccessList-UserSid - {0}", userSid != null ? 
                userSid.ToString() : "");

            // A null SID has already been logged as an empty string; nothing is cached for it.
            if (userSid == null)
            {
                return null;
            }

            if (PolicyManagerWindowsService.GetLog().IsTraceEnabled
                 && PolicyManagerWindowsService.IsExtenedDebugLevel())
            {
                if (groups != null)
                {
                    foreach (var a in groups)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("GetAccessList-GroupSid - {0}", a);
                    }
                }
            }

            //Cache key
            var sb = new StringBuilder();
            // The key is the SID text followed by each group's text in the order the groups
            // enumerate, with no sorting and no separators, so the same groups given in another
            // order make a different key.
            sb.Append(userSid.ToString());
            if (groups != null)
            {
                foreach (var a in groups)
                {
                    sb.Append(a.ToString());
                }
            }

            var cacheUserKey = sb.ToString();

            lock (Sync)
            {
                //Special memory caching.
                if (_mapFinalPlanarAccessList == null)
                {
                    _mapFinalPlanarAccessList = new
                        Dictionary<string, KeyValuePair<RolesAccessList, DateTime>>();

                    var cacheSizeText = ConfigurationManager.AppSettings["AuthUserCacheSize"];
                    if (!string.IsNullOrWhiteSpace(cacheSizeText))
                    {
                        _usersCacheSize = Convert.ToInt32(cacheSizeText);
                    }
                    PolicyManagerWindowsService.GetLog().Trace("_usersCacheSize - {0}", _usersCacheSize);
                }

                if (_mapFinalPlanarAccessList.ContainsKey(cacheUserKey))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Use cache value - {0}", cacheUserKey);
                    var kp = _mapFinalPlanarAccessList[cacheUserKey];
                    return kp.Key;
                }
            }

            // Identity is rebuilt from the SID's text through TranslateGroup. O365Identity is left
            // at its default, so this overload matches only policy and role entries keyed by a
            // Windows identity.
            var defaultHolder = new RolesAccessList()
            {
                Identity = TranslateGroup(userSid.ToString()),
                AllowedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                AllowedRules = new HashSet<Guid>(), //<-- will be filled
                RoleType = RoleTypeEnum.NoRoles,
                AllowedRulesRestrcitions = new Dictionary<Guid, RulesRestrcitions>(),
                ScopedAllowedRulesList = new List<ScopedAllowedRules>(), //<-- will be filled
                AttributePolicies = new AttributePolicyHolder()
                    { AttributePolies = new List<AttributePolicySectionData>() }
            };

            // As in the other overload, policies with no trustee rule are read on every miss and
            // apply to every caller.
            var apretn = _dbManager.GetAttributePolicyInfo();
            if (apretn != null && apretn.AttributePolies != null && apretn.AttributePolies.Count > 0)
            {
                foreach (var rp in apretn.AttributePolies)
                {
                    if (rp.UseTrusteesRule == false)
                    {
                        //special case for no user policy - apply any way without user or group name
                        var c = new AttributePolicySectionData()
                        {
                            AttributePolicyDefinition = rp.AttributePolicyDefinition
                        };
                        defaultHolder.AttributePolicies.AttributePolies.Add(c);
                    }
                }
            }

            //Find direct policies
            foreach (var kp in policyMap)
            {
                foreach (var attributePolicyTrusteeInfo
                    in kp.Value)
                {
                    // A policy matches when its Identity is among the passed groups or equals the
                    // caller's own identity. Object-id entries have a null Identity, so neither
                    // test can succeed for them. The groups sequence is searched once per policy
                    // entry here and once per role entry below.
                    if (
                        (attributePolicyTrusteeInfo.Identity != null && groups != null 
                        && groups.Contains(attributePolicyTrusteeInfo.Identity))
                        || defaultHolder.Identity == attributePolicyTrusteeInfo.Identity)
                    {
                        if (attributePolicyTrusteeInfo.AttributePoliciesData != null)
                        {
                            var c = new AttributePolicySectionData()
                            {
                                AttributePolicyDefinition = attributePolicyTrusteeInfo.AttributePoliciesData.AttributePolicyDefinition
                            };
                            string txtFind = SerializeHelper.Serialize(c);
                            if (defaultHolder.AttributePolicies.AttributePolies.Find(oz => string.Compare(
                                SerializeHelper.Serialize(oz), txtFind, StringComparison.Ordinal) == 0) == null)
                            {
                                defaultHolder.AttributePolicies.AttributePolies.Add(c);
                            }
                        }

                        //no users role inside
                    }
                }
            }

            //Build this user roles
            foreach (var kp in accessMap)
            {
                // Only role entries keyed by a Windows identity are considered; a match merges
                // role bits, rules, scoped rule sets and extensions as in the other overload.
                var accessList = kp.Value;
                if (accessList.Identity != null)
                {
                    if ((groups != null && groups.Contains(accessList.Identity))
                        || defaultHolder.Identity == accessList.Identity)
                    {
                        defaultHolder.RoleType |= accessList.RoleType;
                        foreach (var rs in accessList.AllowedRules)
                        {
                            defaultHolder.AllowedRules.Add(rs);
                        }
                        if (accessList.ScopedAllowedRulesList != null)
                        {
                            foreach (var c in accessList.ScopedAllowedRulesList)
                            {
                                string txtFind = SerializeHelper.Serialize(c);
                                if (defaultHolder.ScopedAllowedRulesList.Find(x => string.Compare(
                                    SerializeHelper.Serialize(x), txtFind, StringComparison.Ordinal) == 0) == null)
                                {
                                    defaultHolder.ScopedAllowedRulesList.Add(c);
                                }
                            }
                        }
                        foreach (var s in accessList.AllowedExtensions)
                        {
                            defaultHolder.AllowedExtensions.Add(s);
                        }
                    }
                }
            }

            //Find all
            var lstAll = new List<ScopeActionInfo>();

            //Find web queries
            var visibleWebRules = new HashSet<Guid>();

            // As in the AdminPrincipal overload, every rule must be a PSQueryPolicyRule for the
            // cast below.
            var rules = _dbManager.GetRulesObj();

            var rules2 = new List<PSQueryPolicyRule>();
            foreach (var r in rules)
            {
                rules2.Add((PSQueryPolicyRule)r);
            }

            var wfh = new AttributePolicyHelprer(rules2, true);

            // Scope handling below follows the AdminPrincipal overload step for step, so a change
            // to one usually has to be repeated in the other.
            if (defaultHolder.ScopedAllowedRulesList != null
                && defaultHolder.ScopedAllowedRulesList.Count > 0)
            {
                //Step #1: Find visible & restrcited Web rules
                //Находим только видимые фильтры с которыми можно работать
                //Также мы выявляем какие действия доступны в browse box - выбрать
                foreach (var lr in defaultHolder.ScopedAllowedRulesList)
                {
                    var disabledPickers = new HashSet<Guid>();
                    if (lr.DisabledPickers != null)
                    {
                        foreach (var p in lr.DisabledPickers)
                        {
                            disabledPickers.Add(p);
                        }
                    }

                    if (lr.AttributeSecurityDefinition != null 
                        && lr.AttributeSecurityDefinition.Count > 0)
                    {
                        // Created once per scoped entry and shared by all ScopeActionInfo records
                        // built from it, as in the other overload.
                        var hsUserReadOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var hsUserHidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var rules4 in lr.AttributeSecurityDefinition)
                        {
                            var attributesInfo = rules4.AttributesInfo;
                            if (attributesInfo != null)
                            {
                                foreach (var attr in attributesInfo)
                                {
                                    if (attr.AttributeSecurity != null)
                                    {
                                        if (attr.AttributeSecurity.IsHidden)
                                        {
                                            hsUserHidden.Add(attr.PropertyId);
                                        }
                                        if (attr.AttributeSecurity.IsReadOnly)
                                        {
                                            hsUserReadOnly.Add(attr.PropertyId);
                                        }
                                    }
                                }
                            }


                            // pass1 collects the visible web queries and pass2 their visible
                            // actions for one definition, using the same label, query and action
                            // tests as the other overload.
                            var pass1 = new HashSet<Guid>();
                            var pass2 = new HashSet<Guid>();
                            //Filters
                            foreach (var kp in wfh.WebRulesByLabels)
                            {
                                //Есть ли видимые  конкретно лейблы?
                                if (rules4.AllAdminUnits || rules4.AdminUnit.Contains(kp.Key))
                                {
                                    foreach (var webQueryId in kp.Value)
                                    {
                                        //Есть ли видимые конкретные фильтры?
                                        if (rules4.AllWebQueries || rules4.WebQueries.Contains(webQueryId))
                                        {
                                            pass1.Add(webQueryId);
                                            visibleWebRules.Add(webQueryId);
                                        }
                                    }
                                }
                            }

                            //Actions
                            foreach (var webQueryId in pass1)
                            {
                                // Queries with no entry in WebRulestoActions contribute no
                                // actions.
                                if(wfh.WebRulestoActions.ContainsKey(webQueryId))
                                {
                                    //Есть ли видимые кнконкретные действия API (процедуры)?
                                    foreach (var actionId in wfh.WebRulestoActions[webQueryId])
                                    {
                                        if (rules4.AllActions || rules4.Actions.Contains(actionId))
                                        {
                                            pass2.Add(actionId);
                                            visibleWebRules.Add(actionId);
                                        }
                                    }
                                }
                            }

                            var scopeActionInfo = new ScopeActionInfo()
                            {
                                WebQueries = pass1,
                                Actions = pass2,
                                DisabledPickers = disabledPickers,
                                IsHidden = hsUserHidden,
                                IsReadOnly = hsUserReadOnly
                            };
                            lstAll.Add(scopeActionInfo);
                        }
                    }
                }
            }

            //Step #2: End
            foreach (var r in visibleWebRules)
            {
                // Visible queries and actions join AllowedRules before the forced web forms are
                // added.
                defaultHolder.AllowedRules.Add(r);
            }


            //Force Web forms
            var allForms = rules2.Where(x => x.WebFormDefinition != null
                && x.WebFormDefinition.Flags == RulesFlagsEnum.ExtendedFilter).ToList();

            // Web forms flagged ExtendedFilter are granted to every caller here as well.
            foreach (var f in allForms)
            {
                defaultHolder.AllowedRules.Add(f.RuleId);
            }


            defaultHolder.ScopeRecordsInfo = lstAll;

            //Self-Service Check
            var hasVisionSelfService = false;
            // Scans every role in the copied map, not only those matched to this caller, for a
            // role whose type equals SelfService; an entry that also carries other role bits fails
            // this equality test. If such a role has a definition that covers the
            // Self-Service-Internal label (or all labels), the SharedGuids.FakeSelfServiceQuery
            // query (or all queries), and either all actions or any id in
            // SharedGuids.SSActionsRules, the result gets the Self_Service_User bit.
            foreach (var kp in accessMap)
            {
                if(kp.Value.RoleType == RoleTypeEnum.SelfService)
                {
                    if(kp.Value.ScopedAllowedRulesList != null
                        && kp.Value.ScopedAllowedRulesList.Count > 0)
                    {
                        foreach(var r in kp.Value.ScopedAllowedRulesList)
                        {
                            if(r.AttributeSecurityDefinition != null)
                            {
                                foreach(var r2 in r.AttributeSecurityDefinition)
                                {
                                    if(r2.AllAdminUnits || (r2.AdminUnit != null && 
                                        r2.AdminUnit.Contains("Self-Service-Internal")))
                                    {
                                        if (r2.AllWebQueries || (r2.WebQueries != null && 
                                            r2.WebQueries.Contains(SharedGuids.FakeSelfServiceQuery)))
                                        {
                                            if(r2.AllActions)
                                            {
                                                hasVisionSelfService = true;
                                            }
                                            else
                                            {
                                                // Any one listed self-service action is enough. The
                                                // loop keeps running after a match, but the flag
                                                // only ever turns on.
                                                foreach(var rr in SharedGuids.SSActionsRules)
                                                {
                                                    if (r2.Actions.Contains(rr))
                                                    {
                                                        hasVisionSelfService = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (hasVisionSelfService)
            {
                // Added with |= on top of the roles merged above; the AdminPrincipal overload has
                // no such step.
                defaultHolder.RoleType |= RoleTypeEnum.Self_Service_User;
            }

            lock (Sync)
            {
                if (_mapFinalPlanarAccessList == null)
                {
                    _mapFinalPlanarAccessList = new
                        Dictionary<string, KeyValuePair<RolesAccessList, DateTime>>();
                }

                // Same oldest-first eviction as the other overload: at exactly _usersCacheSize
                // entries, the entry with the earliest stored time is removed first.
                if (_mapFinalPlanarAccessList.Count == _usersCacheSize)
                {
                    //ищем минимальный контейнер
                    var minContainer = _mapFinalPlanarAccessList.Values.OrderBy(o => o.Value)
                        .FirstOrDefault();
                    if (minContainer.Key != null)
                    {
                        //ищем кем был занят
                        string userMinimumProvider = string.Empty;
                        foreach (var container2 in _mapFinalPlanarAccessList)
                        {
                            if (container2.Value.Key == minContainer.Key)
                            {
                                if (container2.Value.Value == minContainer.Value)
                                {
                                    userMinimumProvider = container2.Key;
                                    break;
                                }
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(userMinimumProvider))
                        {
                            //Удаляем
                            _mapFinalPlanarAccessList.Remove(userMinimumProvider);
                        }
                    }

                }

                _mapFinalPlanarAccessList[cacheUserKey] = new
                    KeyValuePair<RolesAccessList, DateTime>(defaultHolder, DateTime.Now);
            }

            return defaultHolder;
        }
    

        /// <summary>
        /// Returns the ids of rules that RulesService.IsSelfServiceRule accepts, loading them on
        /// the first call and returning the same list afterwards. The method takes no lock.
        /// </summary>
        List<Guid> GetSelfServiceRulesIds()
        {
            if(_lstSelfServiceIds != null)
            {
                return _lstSelfServiceIds;
            }
            // The field is set to an empty list before loading, so a null or empty rule set leaves
            // it empty for later calls as well, and ClearCache does not reset it.
            _lstSelfServiceIds = new List<Guid>();
            var rls = _dbManager.GetRulesObj();
            if(rls != null && rls.Count > 0)
            {
                foreach (var r in rls.Where(r => RulesService.IsSelfServiceRule(r.RuleId)).ToList())
                {
                    _lstSelfServiceIds.Add(r.RuleId);
                }


            }
            return _lstSelfServiceIds;
        }

        /// <summary>
        /// Builds the per-trustee policy map and role map once under Sync and reuses them until
        /// ClearCache sets them back to null. The policy map is built before the role map, and
        /// GetAccessList copies both maps under the lock and reads the copies after it is released.
        /// </summary>
        public Dictionary<string, RolesAccessList> GetRolesDefinition()
        {
            // Called from CopyMaps on every access check and from ClearCache, both while Sync is
            // already held.
            PolicyManagerWindowsService.GetLog().Trace("GetRolesDefinition>>");
            
            // Attribute policies are fetched on every call, before the lock, even when both maps
            // are already built and the value goes unused.
            var attrPolicyHolder = _dbManager.GetAttributePolicyInfo(); 

            lock (Sync)
            {
                //Build only direct attribute policies for people security
                if(_mapPlanarPolicyList == null)
                {
                    // Case-insensitive keys let trustee ids that differ only in letter case share
                    // one list.
                    _mapPlanarPolicyList = new Dictionary<string, List<AttributePolicyTrusteeInfo>>
                        (StringComparer.InvariantCultureIgnoreCase);
                    if(attrPolicyHolder.AttributePolies != null)
                    {
                        foreach (var attrPolicyData in attrPolicyHolder.AttributePolies)
                        {
                            // Only policies with UseTrusteesRule contribute to this map; the
                            // others are added per caller in GetAccessList.
                            if (attrPolicyData.UseTrusteesRule)
                            {
                                foreach (var trustee in attrPolicyData.TrusteesRule.Objects)
                                {
                                    // Trustees whose id starts with S- are treated as Windows
                                    // SIDs. Other trustees count only when IdFieldName is
                                    // ObjectId, and any other trustee is skipped.
                                    if (!string.IsNullOrWhiteSpace(trustee.Id) && trustee.Id.StartsWith("S-"))
                                    {
                                        //Ldap
                                        try
                                        {
                                            // The list for the key is created before
                                            // TranslateGroup runs, so a trustee that fails to
                                            // translate leaves an empty list under its id, and the
                                            // error is only traced.
                                            if (!_mapPlanarPolicyList.ContainsKey(trustee.Id))
                                            {
                                                _mapPlanarPolicyList[trustee.Id] = new 
                                                    List<AttributePolicyTrusteeInfo>();
                                            }
                                            _mapPlanarPolicyList[trustee.Id].Add(new
                                                AttributePolicyTrusteeInfo()
                                            {
                                                Identity = TranslateGroup(trustee.Id),
                                                O365Identity = Guid.Empty,
                                                AttributePoliciesData = attrPolicyData
                                            });
                                        }
                                        catch (Exception x)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace(x,
                                                "GetRolesDefinition - _mapPlanarPolicyList - FAULT");
                                        }
                                    }
                                    else if (trustee.IdFieldName == "ObjectId")
                                    {
                                        // Guid or String(UUID)
                                        try
                                        {
                                            // Guid.Parse throws on text that is not a GUID. The
                                            // catch traces the error and the trustee gets no
                                            // policy entry, though an empty list may already exist
                                            // under its id.
                                            if (!_mapPlanarPolicyList.ContainsKey(trustee.Id))
                                            {
                                                _mapPlanarPolicyList[trustee.Id] = new
                                                    List<AttributePolicyTrusteeInfo>();
                                            }
                                            _mapPlanarPolicyList[trustee.Id].Add(new
                                                AttributePolicyTrusteeInfo()
                                            {
                                                Identity = null,
                                                O365Identity = Guid.Parse(trustee.Id),
                                                AttributePoliciesData = attrPolicyData
                                            });
                                        }
                                        catch (Exception x)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace(x,
                                                "GetRolesDefinition -_mapPlanarPolicyList - O365 - FAULT");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                //Build all roles
                if (_mapPlanarAccessList == null)
                {
                    // The role map is built only when it is null. The built-in entries go in
                    // first, so database roles whose trustee has the same key merge their bits
                    // into those entries rather than replace them.
                    _mapPlanarAccessList = new Dictionary<string, RolesAccessList>(StringComparer.InvariantCultureIgnoreCase);

                    //Integrated users default FIRST PASS
                    string s1 = "S-1-5-18";
                    // The two fixed SID strings get Super_Administrator entries. The s2 entry can
                    // be excluded by a setting; s1 gets one regardless of it.
                    string s2 = "S-1-5-32-544";
                    bool shouldRemoveAdminGA = false;
                    // Any non-blank value of CyverexInternal_ExcludeGA in the CyverexInternal
                    // settings leaves out the s2 entry. Errors while reading the settings are
                    // swallowed, and the entry is then added.
                    try
                    {
                        var cyverexInternalSP = _dbManager.GetExtSettings("CyverexInternal");
                        if (cyverexInternalSP != null)
                        {
                            var sysVal = cyverexInternalSP.Find(x => x.Id == "CyverexInternal_ExcludeGA");
                            if (sysVal != null && !string.IsNullOrWhiteSpace(sysVal.Val))
                            {
                                shouldRemoveAdminGA = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if (!shouldRemoveAdminGA)
                    {
                        // Only this built-in entry carries an empty AttributePolicies holder; the
                        // other entries leave it unset.
                        _mapPlanarAccessList[s2] = new RolesAccessList()
                        {
                            Identity = TranslateGroup(s2),
                            RoleType = RoleTypeEnum.Super_Administrator,
                            AllowedRules = new HashSet<Guid>(),
                            AllowedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                            AllowedRulesRestrcitions = new Dictionary<Guid, RulesRestrcitions>(),
                            ScopedAllowedRulesList = new List<ScopedAllowedRules>(),
                            AttributePolicies = new AttributePolicyHolder()
                                { AttributePolies = new List<AttributePolicySectionData>() }
                        };
                    }
                    var ii3 = TranslateGroup(s1);
                    _mapPlanarAccessList[s1] = new RolesAccessList()
                    {
                        Identity = ii3,
                        RoleType = RoleTypeEnum.Super_Administrator,
                        AllowedRules = new HashSet<Guid>(),
                        AllowedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                        AllowedRulesRestrcitions = new Dictionary<Guid, RulesRestrcitions>(),
                        ScopedAllowedRulesList = new List<ScopedAllowedRules>()
                    };


                    //Initial admin account
                    var superLdapAdmins = _dbManager.GetIuRoles();
                    // The initial admin is taken only when there is exactly one such role, with
                    // exactly one definition naming exactly one trustee. Any other shape adds no
                    // entry here.
                    if (superLdapAdmins != null && superLdapAdmins.Count == 1
                        && superLdapAdmins[0].RoleDefinition != null
                        && superLdapAdmins[0].RoleDefinition.Count == 1
                        && superLdapAdmins[0].RoleDefinition[0].TrusteesRule != null
                        && superLdapAdmins[0].RoleDefinition[0].TrusteesRule.Objects != null
                        && superLdapAdmins[0].RoleDefinition[0].TrusteesRule.Objects.Count == 1)
                    {
                        string sid1 = string.Empty;
                        IdentityReference ir1 = null;
                        Guid oid = Guid.Empty;
                        // An ObjectId trustee is parsed as a GUID, and TryParse leaves oid as
                        // Guid.Empty on bad text. Any other trustee is translated by
                        // TranslateGroup as SID text or an account name.
                        if (superLdapAdmins[0].RoleDefinition[0].TrusteesRule.Objects[0].IdFieldName == "ObjectId")
                        {
                            sid1 = superLdapAdmins[0].RoleDefinition[0].TrusteesRule.Objects[0].Id;
                            Guid.TryParse(sid1, out oid);
                        }
                        else
                        {
                            sid1 = superLdapAdmins[0].RoleDefinition[0].TrusteesRule.Objects[0].Id;
                            ir1 = TranslateGroup(sid1);
                        }
                        if (!string.IsNullOrWhiteSpace(sid1))
                        {
                            // Assignment replaces any built-in entry with the same key, so the
                            // initial admin's entry starts fresh as Super_Administrator.
                            _mapPlanarAccessList[sid1] = new RolesAccessList()
                            {
                                Identity = ir1,
                                O365Identity = oid,
                                RoleType = RoleTypeEnum.Super_Administrator,
                                AllowedRules = new HashSet<Guid>(),
                                AllowedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                                AllowedRulesRestrcitions = new Dictionary<Guid, RulesRestrcitions>(),
                                ScopedAllowedRulesList = new List<ScopedAllowedRules>()
                            };

                            if (oid == Guid.Empty)
                            {
                                // A local SID string is split on '-', so "S-1-5-21-A-B-C-1001"
                                // gives parts 4, 5 and 6 as A, B and C. Those three parts name the
                                // domain. From them the well-known RID 500 account of the same
                                // domain, "S-1-5-21-A-B-C-500", is also made a super
                                // administrator. Any other trustee form is skipped.
                                var p3 = sid1.Split(new char[] { '-' });
                                var sid2 = p3.Length >= 7 && sid1.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
                                    ? string.Format("S-1-5-21-{0}-{1}-{2}-500", p3[4], p3[5], p3[6]) : null;
                                // The derived entry is added only when its key is free, so an
                                // entry already under that SID keeps its own values.
                                if (sid2 != null && !_mapPlanarAccessList.ContainsKey(sid2))
                                {
                                    _mapPlanarAccessList[sid2] = new RolesAccessList()
                                    {
                                        Identity = TranslateGroup(sid2),
                                        RoleType = RoleTypeEnum.Super_Administrator,
                                        AllowedRules = new HashSet<Guid>(),
                                        AllowedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                                        AllowedRulesRestrcitions = new Dictionary<Guid, RulesRestrcitions>(),
                                        ScopedAllowedRulesList = new List<ScopedAllowedRules>()
                                    };
                                }
                            }
                        }
                    }

                    //Apply collected roles

                    var rlist = _dbManager.GetRoles();
                    // Each database role is applied for every enabled definition that has a scope
                    // and at least one trustee. Its role bits, extensions and scoped rule sets are
                    // merged into the entry of every trustee it names.
                    foreach (var role in rlist)
                    {
                        var rt = role.RoleType;

                        if (role.RoleDefinition != null && role.RoleDefinition.Count > 0)
                        {
                            foreach (var roleObj in role.RoleDefinition)
                            {
                                if (!roleObj.IsDisabled)
                                {
                                    if (roleObj.Scope != null && roleObj.TrusteesRule != null
                                        && roleObj.TrusteesRule.Objects != null
                                        && roleObj.TrusteesRule.Objects.Count > 0)
                                    {
                                        // PSAgent definitions that list no extensions are skipped
                                        // entirely, so their trustees get no PSAgent bit from
                                        // them.
                                        if(rt == RoleTypeEnum.PSAgent && (roleObj.Scope.AvailableExtensions == null
                                            || roleObj.Scope.AvailableExtensions.Count == 0))
                                        {
                                            continue;
                                        }

                                        //Extended
                                        var sar = new List<ScopedAllowedRules>();
                                        // At most one ScopedAllowedRules is made per definition.
                                        // DisabledPickers is kept only when non-empty and is
                                        // otherwise null. The serialized-text check against the
                                        // new list always passes here, since the list starts
                                        // empty.
                                        if (roleObj.Scope.AttributeSecurityDefinition != null
                                            && roleObj.Scope.AttributeSecurityDefinition.Count > 0)
                                        {
                                            List<Guid> picked = null;
                                            if (roleObj.Scope.
                                                DisabledPickers != null && 
                                                roleObj.Scope.DisabledPickers.Count > 0)
                                            {
                                                picked = roleObj.Scope.DisabledPickers;
                                            }
                                            var s = new ScopedAllowedRules()
                                            {
                                                AttributeSecurityDefinition = roleObj.Scope.
                                                    AttributeSecurityDefinition,
                                                DisabledPickers = picked
                                            };

                                            string txtFind = SerializeHelper.Serialize(s);
                                            if (sar.Find(x => string.Compare(
                                                SerializeHelper.Serialize(x), txtFind, StringComparison.Ordinal) == 0) == null)
                                            {
                                                sar.Add(s);
                                            }
                                        }


                                        // ar is created empty and nothing in this method adds to
                                        // it, so the AllowedRules loops below copy no rule ids.
                                        var ar = new HashSet<Guid>();
                                        // Extension ids are gathered ignoring case, and blank ids
                                        // are left out.
                                        var file2 = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                                        
                                        if (roleObj.Scope.AvailableExtensions != null
                                            && roleObj.Scope.AvailableExtensions.Count > 0)
                                        {
                                            foreach (var ext in roleObj.Scope.AvailableExtensions)
                                            {
                                                if (!string.IsNullOrWhiteSpace(ext.ExtensionId))
                                                {
                                                    file2.Add(ext.ExtensionId);
                                                }
                                            }
                                        }

                                        var ourRole = role.RoleType;

                                        foreach (var t in roleObj.TrusteesRule.Objects)
                                        {
                                            // SID trustees are keyed by their raw id text. A new
                                            // entry starts with NoRoles, so the OR below gives it
                                            // exactly this role's bits, while an existing entry,
                                            // built-in ones included, gains the bits on top. For
                                            // example, a group named by two roles ends with both
                                            // roles' bits.
                                            if (!string.IsNullOrWhiteSpace(t.Id) && t.Id.StartsWith("S-"))
                                            {
                                                //Ldap
                                                try
                                                {
                                                    if (!_mapPlanarAccessList.ContainsKey(t.Id))
                                                    {
                                                        var ix = TranslateGroup(t.Id);
                                                        // Entries created here leave
                                                        // AllowedRulesRestrcitions and AttributePolicies
                                                        // unset; the merge in GetAccessList does not read
                                                        // them.
                                                        _mapPlanarAccessList[t.Id] = new RolesAccessList()
                                                        {
                                                            Identity = ix,
                                                            RoleType = RoleTypeEnum.NoRoles,
                                                            AllowedRules = new HashSet<Guid>(),
                                                            AllowedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                                                            ScopedAllowedRulesList = new List<ScopedAllowedRules>()
                                                        };
                                                    }

                                                    _mapPlanarAccessList[t.Id].RoleType |= ourRole;

                                                    foreach(var ext in file2)
                                                    {
                                                        _mapPlanarAccessList[t.Id].AllowedExtensions.Add(ext);
                                                    }
                                                       
                                                    foreach (var r in ar)
                                                    {
                                                        _mapPlanarAccessList[t.Id].AllowedRules.Add(r);
                                                    }

                                                    // Scoped rule sets are deduplicated against the
                                                    // trustee's list by serialized text, so the same
                                                    // definition reached through two roles is stored
                                                    // once.
                                                    foreach(var sr in sar)
                                                    {
                                                        string txtFind = SerializeHelper.Serialize(sr);
                                                        if (_mapPlanarAccessList[t.Id].ScopedAllowedRulesList.Find(x => string.Compare(
                                                            SerializeHelper.Serialize(x), txtFind, StringComparison.Ordinal) == 0) == null)
                                                        {
                                                            _mapPlanarAccessList[t.Id].ScopedAllowedRulesList.Add(sr);
                                                        }
                                                    }
                                                }
                                                catch (Exception x)
                                                {
                                                    // A trustee that fails, for example a name that
                                                    // cannot be translated, is traced and skipped
                                                    // without stopping the other trustees or roles; no
                                                    // entry is created for it, because TranslateGroup
                                                    // throws before the assignment.
                                                    PolicyManagerWindowsService.GetLog().Trace(x,
                                                        "GetRolesDefinition - FAULT");
                                                }
                                            }
                                            else if (t.IdFieldName == "ObjectId")
                                            {
                                                // Guid or String(UUID)
                                                try
                                                {
                                                    // Object-id trustees get entries with no Windows
                                                    // Identity and the parsed GUID. Text that is not a
                                                    // GUID throws from Guid.Parse before the entry is
                                                    // added, and is traced and skipped.
                                                    if (!_mapPlanarAccessList.ContainsKey(t.Id))
                                                    {
                                                        _mapPlanarAccessList[t.Id] = new RolesAccessList()
                                                        {
                                                            Identity = null,
                                                            O365Identity = Guid.Parse(t.Id),
                                                            RoleType = RoleTypeEnum.NoRoles,
                                                            AllowedRules = new HashSet<Guid>(),
                                                            AllowedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                                                            ScopedAllowedRulesList = new List<ScopedAllowedRules>()
                                                        };
                                                    }

                                                    _mapPlanarAccessList[t.Id].RoleType |= ourRole;

                                                    foreach (var file3 in file2)
                                                    {
                                                        _mapPlanarAccessList[t.Id].AllowedExtensions.Add(file3);
                                                    }

                                                    foreach (var rrrr in ar)
                                                    {
                                                        _mapPlanarAccessList[t.Id].AllowedRules.Add(rrrr);
                                                    }
                                                    foreach (var sr in sar)
                                                    {
                                                        string txtFind = SerializeHelper.Serialize(sr);
                                                        if (_mapPlanarAccessList[t.Id].ScopedAllowedRulesList.Find(x => string.Compare(
                                                            SerializeHelper.Serialize(x), txtFind, StringComparison.Ordinal) == 0) == null)
                                                        {
                                                            _mapPlanarAccessList[t.Id].ScopedAllowedRulesList.Add(sr);
                                                        }
                                                    }

                                                }
                                                catch (Exception x)
                                                {
                                                    PolicyManagerWindowsService.GetLog().Trace(x,
                                                        "GetRolesDefinition - FAULT");
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }

                        
                    }
                }

                PolicyManagerWindowsService.GetLog().Trace("GetRolesDefinition<<");
                // Returns the shared map itself; GetAccessList reads it only through the copy that
                // CopyMaps makes.
                return _mapPlanarAccessList;
            }
        }

        /// <summary>
        /// Returns true as soon as any given role is found with
        /// IdentityReferenceCollection.Contains, and false when none is found or the list is empty.
        /// The outcome is traced either way.
        /// </summary>
        public static bool IsInRoles(List<IdentityReference> roles, IdentityReferenceCollection tokenGroups)
        {
            foreach(var a in roles)
            {
                if(tokenGroups.Contains(a))
                {
                    PolicyManagerWindowsService.GetLog().Trace("IsInRoles: TRUE");
                    return true;
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("IsInRoles: FALSE");
            return false;
        }

        /// <summary>
        /// Turns a trustee string into an IdentityReference. Text in SID form becomes a
        /// SecurityIdentifier directly. Other text makes the SecurityIdentifier constructor throw
        /// ArgumentException and is then looked up as an account name through NTAccount.Translate.
        /// A failed lookup, or any other exception, is logged as an error together with the input
        /// and rethrown, so callers must catch it.
        /// </summary>
        public static IdentityReference TranslateGroup(string group)
        {
            try
            {
                try
                {
                    return new SecurityIdentifier(group);
                }
                catch (ArgumentException)
                {
                    PolicyManagerWindowsService.GetLog().Trace("TranslateGroup - ArgumentException");
                    return new NTAccount(group).Translate(typeof(SecurityIdentifier));
                }
            }
            catch
            {
                PolicyManagerWindowsService.GetLog().Error("Failed to make Identity reference", group);
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }
    }
}
