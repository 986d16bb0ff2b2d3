/*
 * Keeps a subscriber in step with a publisher by exchanging hashes and then only the items whose
 * hashes differ. The subscriber calls GetSubscriberState, which hashes its Office 365 extension
 * settings, web settings and theme images, attribute policy, licenses, roles, web query
 * administrative units, extension enable flags and replicable rules into zipped XML. The publisher
 * passes that blob to ProcessReplicationChanges, which compares each hash with its own data and
 * returns zipped XML holding changed values plus Delete markers for items it no longer publishes.
 * The subscriber then hands that reply to ApplyChanges, which checks each value against its hash
 * and writes it to the database. PreparePasswords puts rule credentials into the form each step
 * needs, and the themeStorage field maps image names to files for both sides.
 */
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Utils;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Misc = Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager.Replication
{
    /// <summary>
    /// Holds no per-call state apart from themeStorage, so one instance can serve both the
    /// subscriber calls (GetSubscriberState, ApplyChanges) and the publisher call
    /// (ProcessReplicationChanges).
    /// </summary>
    sealed class ReplicationManager
    {
        /// <summary>
        /// Maps a web image name to its file system path; both the hashing of theme images and the
        /// writing of received image bytes go through it, so the two sides work on the same files.
        /// </summary>
        readonly WebThemeStorage themeStorage = new WebThemeStorage();

        /// <summary>
        /// Accepts a name only if it is a single file name with no directory part, because
        /// ApplyChanges passes received names to GetFSImagePath and writes files there. Null and
        /// empty return true. Examples: "bg.png" gives true; "..\x.png" gives false since
        /// Path.GetInvalidFileNameChars includes the directory separator; "." and ".." give false
        /// even though their characters are valid.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return string.IsNullOrEmpty(name)
                   || (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != "..");
        }

        /// <summary>
        /// Rewrites every credential-bearing part of the rule with the given mode and returns the
        /// same object it was given, so the caller's rule is changed in place. The command blocks
        /// and web form command blocks go through ConvertXmlPassword. Variable values go through
        /// ConvertXmlPasswordXml instead. Null blocks and null lists are skipped. Both
        /// GetSubscriberState and ProcessReplicationChanges call it with Hash mode before hashing,
        /// so the hashes they compare are built from the same converted form.
        /// </summary>
        private PSQueryPolicyRule PreparePasswords(PSQueryPolicyRule rule, PreparePasswordsMode mode)
        {
            NLog.Logger log = PolicyManagerWindowsService.GetLog();
            log.Trace($"PreparePasswords>>, RuleId:{rule.RuleId.ToString()}");
            PSQueryPolicyRule r = rule;
            if (r.PreCommands != null)
            {
                r.PreCommands = DbManager.ConvertXmlPassword(r.PreCommands, mode);
            }
            if (r.PostCommands != null)
            {
                r.PostCommands = DbManager.ConvertXmlPassword(r.PostCommands, mode);
            }
            if (r.ActionCommands != null)
            {
                r.ActionCommands = DbManager.ConvertXmlPassword(r.ActionCommands, mode);
            }
            if (r.QueryCommands != null)
            {
                r.QueryCommands = DbManager.ConvertXmlPassword(r.QueryCommands, mode);
            }
            if (r.WebFormDefinition != null)
            {
                if (r.WebFormDefinition.GetObjectPropertiesCommands != null)
                {
                    r.WebFormDefinition.GetObjectPropertiesCommands = DbManager.ConvertXmlPassword(r.WebFormDefinition.GetObjectPropertiesCommands, mode);
                }
                if (r.WebFormDefinition.ValidateCommands != null)
                {
                    r.WebFormDefinition.ValidateCommands = DbManager.ConvertXmlPassword(r.WebFormDefinition.ValidateCommands, mode);
                }
            }
            // Only a value that is a single self-closing Credentials element with the exact UTF-16
            // XML declaration prefix is converted; any other value, including credentials
            // serialized another way, passes through unchanged.
            if (r.ActionVarVals != null)
            {
                foreach (ExtSetVal a in r.ActionVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(a.Val) && a.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && a.Val.EndsWith("/>"))
                    {
                        a.Val = DbManager.ConvertXmlPasswordXml(a.Val, mode);
                    }
                }
            }
            if (r.QueryVarVals != null)
            {
                foreach (ExtSetVal q in r.QueryVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(q.Val) && q.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && q.Val.EndsWith("/>"))
                    {
                        q.Val = DbManager.ConvertXmlPasswordXml(q.Val, mode);
                    }
                }
            }
            if (r.OutputVarVals != null)
            {
                foreach (ExtSetVal o in r.OutputVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(o.Val) && o.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && o.Val.EndsWith("/>"))
                    {
                        o.Val = DbManager.ConvertXmlPasswordXml(o.Val, mode);
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Builds the publisher's reply to one subscriber. It unzips and parses the subscriber's
        /// hash list, compares it with local data section by section, and returns zipped XML
        /// holding only the differences. On success it also records the subscriber's id, name,
        /// address and UTC sync time. Any exception is logged at Trace level and the method returns
        /// null, so callers must treat null as a failed exchange. Callers that share one DbManager
        /// are serialized by locking on it.
        /// </summary>
        public byte[] ProcessReplicationChanges(DbManager db, byte[] subscriberState, string subscriberId,string subscriberName, string ipAddress)
        {
            lock (db)
            {
                try
                {
                    var serverId = db.GetServerId();
                    // The subscriber's blob is read before anything else, so a malformed blob
                    // fails here, is caught below, and the method returns null.
                    var serverInfo = ReplicationInfo.FromXml(Misc.Compress.Unzip(subscriberState));
                    // Every list is created empty up front so the sections below can add to them
                    // without null checks and the reply always serializes all six lists.
                    ReplicationInfo res = new ReplicationInfo
                                              {
                                                  Licenses = new List<ReplicationHash>(),
                                                  Rules = new List<ReplicationHash>(),
                                                  Roles = new List<ReplicationHash>(),
                                                  ExtStatuses = new List<ReplicationHash>(),
                                                  CustomSettings = new List<ReplicationHash>(),
                                                  WebQryAdminUnits = new List<ReplicationHash>()
                                              };

                    #region Office365Ext settings
                    // Custom settings are sent only when the subscriber reported a hash for the
                    // same id and it differs. An id the subscriber never reported is never sent,
                    // so GetSubscriberState must keep listing every id it wants kept in step.
                    var office365Ext = db.GetExtSettings("Office365Ext");
                    if (office365Ext != null)
                    {
                        var licPriceExt = office365Ext.Find(z => z.Id == "Office365_LicensePrice");
                        var pListExt = office365Ext.Find(z => z.Id == "Office365_PrecedenceList");
                        var serviceAddIn = office365Ext.Find(z => z.Id == "Office365_LicenseServicesAddIns");

                        if (licPriceExt != null && licPriceExt.Val != null)
                        {
                            // The value itself travels with its hash so that ApplyChanges can
                            // recompute the hash and reject a value that does not match.
                            var liceHash = HashUtils.CalculateHash(licPriceExt.Val);
                            var origLiceHash =
                                serverInfo.CustomSettings.Find(f => f.Id == "Office365_LicensePrice");
                            if (origLiceHash != null && !HashUtils.HashEquals(liceHash, origLiceHash.Hash))
                            {
                                res.CustomSettings.Add(
                                    new ReplicationHash
                                    {
                                        Id = "Office365_LicensePrice",
                                        Hash = liceHash,
                                        Value = licPriceExt.Val
                                    });
                            }
                        }

                        if (pListExt != null && pListExt.Val != null)
                        {
                            var pListHash = HashUtils.CalculateHash(pListExt.Val);
                            var origPListHash =
                                serverInfo.CustomSettings.Find(f => f.Id == "Office365_PrecedenceList");
                            if (origPListHash != null && !HashUtils.HashEquals(pListHash, origPListHash.Hash))
                            {
                                res.CustomSettings.Add(
                                    new ReplicationHash
                                    {
                                        Id = "Office365_PrecedenceList",
                                        Hash = pListHash,
                                        Value = pListExt.Val
                                    });
                            }
                        }

                        if (serviceAddIn != null && serviceAddIn.Val != null)
                        {
                            var serviceAddInHash = HashUtils.CalculateHash(serviceAddIn.Val);
                            var origserviceAddInHash =
                                serverInfo.CustomSettings.Find(f => f.Id == "Office365_LicenseServicesAddIns");
                            if (origserviceAddInHash != null &&
                                !HashUtils.HashEquals(serviceAddInHash, origserviceAddInHash.Hash))
                            {
                                res.CustomSettings.Add(
                                    new ReplicationHash
                                    {
                                        Id = "Office365_LicenseServicesAddIns",
                                        Hash = serviceAddInHash,
                                        Value = serviceAddIn.Val
                                    });
                            }
                        }
                    }
                    #endregion

                    #region web settings
                    // The flag is hashed as its ToString text ("True" or "False"). ApplyChanges
                    // parses that same text back with Boolean.Parse, so both sides must keep using
                    // ToString.
                    var webSetts = db.GetWebSettings();
                    if (webSetts != null)
                    {
                        var wssHash =
                            HashUtils.CalculateHash(webSetts.StoreChangeHistoryJsonAudit.ToString());
                        var origwssHash =
                            serverInfo.CustomSettings.Find(
                                f =>
                                f.Id ==
                                "WebStoreJsonAudit");
                        if (origwssHash != null &&
                            !HashUtils.HashEquals(wssHash, origwssHash.Hash))
                        {
                            res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "WebStoreJsonAudit",
                                    Hash = wssHash,
                                    Value = webSetts.StoreChangeHistoryJsonAudit.ToString()
                                });
                        }
                        var webBkHash =
                            HashUtils.CalculateHash(webSetts.BackgroundImageName);
                        var origwebBkHash =
                            serverInfo.CustomSettings.Find(
                                f =>
                                f.Id ==
                                "WebBackground");
                        if (origwebBkHash != null &&
                            !HashUtils.HashEquals(webBkHash, origwebBkHash.Hash))
                        {
                            res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "WebBackground",
                                    Hash = webBkHash,
                                    Value = webSetts.BackgroundImageName
                                });
                        }
                        // Custom messages are compared as compact JSON, so any change in their
                        // serialized form, including order, counts as a change and resends the
                        // whole list.
                        var webCMH = JsonConvert.SerializeObject(webSetts.CustomMessages, Formatting.None);
                        var webCMHash =
                            HashUtils.CalculateHash(webCMH);
                        var origWebCMHash =
                            serverInfo.CustomSettings.Find(
                                f =>
                                f.Id ==
                                "WebCustomMessages");
                        if (origWebCMHash != null &&
                            !HashUtils.HashEquals(webCMHash, origWebCMHash.Hash))
                        {
                            res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "WebCustomMessages",
                                    Hash = webCMHash,
                                    Value = webCMH
                                });
                        }

                        // Only the logo's file name is compared here; the image bytes are compared
                        // separately under the LogoImage id.
                        var logoImageHash =
                            HashUtils.CalculateHash(webSetts.LogoImageName);
                        var origlogoImageHash =
                            serverInfo.CustomSettings.Find(
                                f => f.Id == "Logo");
                        if (origlogoImageHash != null &&
                            !HashUtils.HashEquals(logoImageHash, origlogoImageHash.Hash))
                        {
                            res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "Logo",
                                    Hash = logoImageHash,
                                    Value = webSetts.LogoImageName
                                });
                        }

                        // The image file is hashed rather than its name, so replacing the file
                        // under an unchanged name still triggers a resend. A null file hash
                        // suppresses the entry, so nothing is sent when no hash can be computed.
                        var bckImagePath = themeStorage.GetFSImagePath(webSetts.BackgroundImageName);
                        var bckImageHash =
                            HashUtils.CalculateFileHash(bckImagePath);
                        var origbckImageHash =
                            serverInfo.CustomSettings.Find(
                                f =>
                                f.Id ==
                                "WebBackgroundImage");
                        if (origbckImageHash != null &&
                            bckImageHash != null &&
                            !HashUtils.HashEquals(bckImageHash, origbckImageHash.Hash))
                        {
                            res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "WebBackgroundImage",
                                    Hash = bckImageHash,
                                    Value = Convert.ToBase64String(File.ReadAllBytes(bckImagePath))
                                });
                        }

                        var LogImagePath = themeStorage.GetFSImagePath(webSetts.LogoImageName);
                        var LogImageHash =
                            HashUtils.CalculateFileHash(LogImagePath);
                        var origLogImageHash =
                            serverInfo.CustomSettings.Find(
                                f =>
                                f.Id ==
                                "LogoImage");
                        if (origLogImageHash != null &&
                            LogImageHash != null &&
                            !HashUtils.HashEquals(LogImageHash, origLogImageHash.Hash))
                        {
                            res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "LogoImage",
                                    Hash = LogImageHash,
                                    Value = Convert.ToBase64String(File.ReadAllBytes(LogImagePath))
                                });
                        }
                    }
                    #endregion

                    #region Attribute  policy
                    // The policy is serialized with ToXml(true) on both sides, so the hash the
                    // subscriber sends and the hash computed here come from the same
                    // serialization.
                    var attrPolicy = db.GetAttributePolicyInfo();
                    if (attrPolicy != null)
                    {
                        string attrPolicyInfo = attrPolicy.ToXml(true);
                        var attrPolicyInfoHash = HashUtils.CalculateHash(attrPolicyInfo);
                        var origAPIH =
                            serverInfo.CustomSettings.Find(f => f.Id == "AttrPolicyInfo");
                        if (origAPIH != null && !origAPIH.Hash.SequenceEqual(attrPolicyInfoHash))
                        {
                            res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "AttrPolicyInfo",
                                    Hash = HashUtils.CalculateHash(attrPolicyInfo),
                                    Value = attrPolicyInfo
                                });
                        }
                    }
                    #endregion

                    #region License info
                    // Unlike custom settings, a license is sent both when it differs and when the
                    // subscriber has no entry for it, so new licenses reach subscribers. Licenses
                    // only present on the subscriber are neither reported nor removed.
                    var licDic = db.GetLicensesData();
                    var servLicList = serverInfo.Licenses;
                    if (servLicList == null)
                        servLicList = new List<ReplicationHash>();
                    foreach (KeyValuePair<string, LicenseData> d in licDic)
                    {
                        string pubId = d.Key;
                        var licHash = HashUtils.CalculateHash(d.Value.ToXML());
                        var origResInfo = servLicList.Find(f => f.Id == pubId);
                        if (origResInfo == null || !origResInfo.Hash.SequenceEqual(licHash))
                        {
                            res.Licenses.Add(
                                new ReplicationHash 
                                { 
                                    Id = pubId, 
                                    Hash = licHash, 
                                    Value = d.Value.ToXML() 
                                });
                        }
                    }
                    #endregion

                    #region Roles 
                    var roles = db.GetRoles();
                    var servRolesList = serverInfo.Roles;
                    if (servRolesList == null)
                        servRolesList = new List<ReplicationHash>();
                    foreach (RoleData roleData in roles)
                    {
                        // This one fixed role id is skipped here and in GetSubscriberState, so it
                        // is never hashed, compared or transferred. Roles missing on the publisher
                        // are not deleted on the subscriber.
                        if (roleData.RoleId != Guid.Parse("ffffffff-0000-0000-0000-ffffffffffff"))
                        {
                            string pubId = roleData.RoleId.ToString();
                            var roleHash = HashUtils.CalculateHash(roleData.ToXml());
                            var origResInfo = servRolesList.Find(f => f.Id == pubId);
                            if (origResInfo == null || !origResInfo.Hash.SequenceEqual(roleHash))
                            {
                                res.Roles.Add(
                                new ReplicationHash
                                {
                                    Id = pubId,
                                    Hash = roleHash,
                                    Value = roleData.ToXml()
                                });
                            }
                        }
                    }
                    #endregion

                    #region AdminUnits

                    // Administrative units replicate fully in both directions: new or changed
                    // units are sent with their JSON, and units the subscriber still has but the
                    // publisher lacks are sent as Delete markers. Example: the subscriber reports
                    // A and B and the publisher has B and C; A gets a Delete marker, C is sent
                    // because it has no entry, and B is sent only if its hash differs.
                    var adminUnits = db.GetWebQueryAdminUnits();
                    var webQryAdminUnits = serverInfo.WebQryAdminUnits;
                    if (webQryAdminUnits == null)
                        webQryAdminUnits = new List<ReplicationHash>();

                    HashSet<Guid> missingUnits = new HashSet<Guid>();
                    // Create a list of all the administrative units that
                    // exist in the subscriber's list that no longer exist 
                    // on the publisher.
                    foreach (ReplicationHash u in webQryAdminUnits)
                    {
                        // Guid.Parse throws on an id that is not a GUID, which aborts the whole
                        // reply through the catch below.
                        Guid auID = Guid.Parse(u.Id);
                        if (!adminUnits.Any(a => (a.AdminUnitId == auID)))
                        {
                            missingUnits.Add(auID);
                        }
                    }

                    foreach (AdminUnitWebQuery q in adminUnits)
                    {
                        string pubID = q.AdminUnitId.ToString();
                        // The unit is hashed as its Newtonsoft JSON and sent as the same JSON,
                        // which ApplyChanges deserializes back into an AdminUnitWebQuery.
                        byte[] newHash = HashUtils.CalculateHash(JsonConvert.SerializeObject(q));
                        ReplicationHash origQueryUnit = webQryAdminUnits.Find(f => f.Id == pubID);
                        if (origQueryUnit == null || !origQueryUnit.Hash.SequenceEqual(newHash))
                        {
                            res.WebQryAdminUnits.Add(
                                new ReplicationHash
                                {
                                    Id = pubID,
                                    Hash = newHash,
                                    Value = JsonConvert.SerializeObject(q)
                                });
                        }
                    }

                    // If there are any administrative units to delete tell the 
                    // subscriber.
                    if (missingUnits.Count() > 0) 
                    {
                        // Delete markers carry a null hash and empty value; ApplyChanges checks
                        // the Delete flag before it looks at the value or hash.
                        foreach (Guid m in missingUnits)
                        {
                            res.WebQryAdminUnits.Add(
                                new ReplicationHash
                                {
                                    Id = m.ToString(),
                                    Hash = null,
                                    Value = string.Empty,
                                    Tag = ReplicationTagEnum.Delete
                                });
                        }
                    }
                    #endregion

                    #region ext-enable status
                    // Each extension's enabled state is hashed as bool.ToString text. Example:
                    // true becomes "True", and ApplyChanges turns it back with bool.Parse.
                    // Extensions missing here are not removed on the subscriber.
                    var extsD = db.GetExtDisabledStatus();
                    var servExtList = serverInfo.ExtStatuses;
                    if (servExtList == null)
                        servExtList = new List<ReplicationHash>();
                    foreach (KeyValuePair<string, bool> d in extsD)
                    {
                        string pubId = d.Key;
                        var dHash = HashUtils.CalculateHash(d.Value.ToString());
                        var origResInfo = servExtList.Find(f => f.Id == pubId);
                        if (origResInfo == null || !origResInfo.Hash.SequenceEqual(dHash))
                        {
                            res.ExtStatuses.Add(
                                new ReplicationHash {Id = d.Key, Hash = dHash, Value = d.Value.ToString()});
                        }
                    }
                    #endregion

                    #region Rules
                    // Rules are worked on through ObjectCopier.Clone results rather than the
                    // objects GetRulesObj returns, because the loops below null out
                    // ReplicationParameters and rewrite credentials in place.
                    List<PolicyRule> allRules = new List<PolicyRule>();
                    var rulesObj = db.GetRulesObj();
                    foreach (PolicyRule pr in rulesObj)
                    {
                        allRules.Add(ObjectCopier.Clone(pr));
                    }

                    var servRuleList = serverInfo.Rules;
                    if (servRuleList == null)
                        servRuleList = new List<ReplicationHash>();
                    // Collects every rule id the publisher offers; any rule the subscriber reports
                    // that is not in this set gets a Delete marker at the end.
                    var publishingRules = new HashSet<Guid>();
                    // A rule is published if it has a category named Replication or a published
                    // web form. The second query adds the web form rules that the first did not
                    // already include.
                    List<Guid> replPublishingRules = 
                        allRules.Where(q => (q.Categories != null)
                                            && (q.Categories.Find(
                                                x => x.Name == "Replication") != null)).Select(z => z.RuleId).ToList();
                    List<Guid> customPublishingRules = 
                        allRules.Where(r => ((r as PSQueryPolicyRule).WebFormDefinition != null) 
                                            && ((r as PSQueryPolicyRule).WebFormDefinition.PublishInfo != null) 
                                            && (r as PSQueryPolicyRule).WebFormDefinition.PublishInfo.IsPublished).Select(z => z.RuleId).ToList();

                    if (customPublishingRules != null && customPublishingRules.Count > 0)
                    {
                        foreach(Guid g in customPublishingRules)
                        {
                            if (!replPublishingRules.Contains(g))
                            {
                                replPublishingRules.Add(g);
                            }
                        }
                    }

                    // Each post-action rule is passed to RuleManager.AddPostRules, which fills
                    // sampleList with RuleManager.PostRunItem entries. Each listed rule's id is
                    // then added to the publish set. The iterate set starts with the post-action
                    // rule's own id.
                    foreach (PolicyRule currentPolicyRule in allRules)
                    {
                        PSQueryPolicyRule psQueryPolicyRule = currentPolicyRule as PSQueryPolicyRule;
                        if (psQueryPolicyRule != null)
                        {
                            if (psQueryPolicyRule.Type == RuleTypeHandleEnum.PostAction)
                            {
                                ArrayList sampleList = new ArrayList();
                                HashSet<Guid> iterate = new HashSet<Guid>();
                                iterate.Add(currentPolicyRule.RuleId);
                                Boolean loopDetected = false;
                                RuleManager.AddPostRules(
                                    currentPolicyRule,
                                    allRules,
                                    ref iterate,
                                    ref sampleList,
                                    true,
                                    ref loopDetected);
                                if (sampleList.Count > 0)
                                {
                                    foreach (RuleManager.PostRunItem p in sampleList)
                                    {
                                        if (!replPublishingRules.Contains(p.Rule.RuleId))
                                        {
                                            replPublishingRules.Add(p.Rule.RuleId);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A rule is offered only if it is a PSQueryPolicyRule, is not marked
                    // DoNotReplicate, is not in the predefined rule set, and is a pre-action or
                    // post-action rule or is in the publish set. A subscriber rule that fails any
                    // of these here is later sent a Delete marker.
                    foreach (PolicyRule policyRule in allRules)
                    {
                        PSQueryPolicyRule psQueryPolicyRule = policyRule as PSQueryPolicyRule;
                        if (psQueryPolicyRule != null && ((psQueryPolicyRule.ReplicationParameters == null) || (!psQueryPolicyRule.ReplicationParameters.DoNotReplicate)))
                        {
                            if (!Misc.SharedGuids.PredefinedRules.Contains(psQueryPolicyRule.RuleId))
                            {
                                if ((psQueryPolicyRule.Type == RuleTypeHandleEnum.PostAction) 
                                    || (psQueryPolicyRule.Type == RuleTypeHandleEnum.PreAction) 
                                    || replPublishingRules.Contains(psQueryPolicyRule.RuleId))
                                {
                                    publishingRules.Add(psQueryPolicyRule.RuleId);
                                    // ReplicationParameters are cleared before cloning and hashing
                                    // because GetSubscriberState clears them too; otherwise the
                                    // OriginatorId stored with the subscriber's copy would make
                                    // every hash differ.
                                    psQueryPolicyRule.ReplicationParameters = null;
                                    // The clone is taken before the Hash-mode conversion below, so
                                    // the copy that is transferred keeps the credentials in their
                                    // stored form until Transfer mode is applied.
                                    PSQueryPolicyRule clonedRule =
                                        ObjectCopier.Clone(psQueryPolicyRule);
                                    psQueryPolicyRule = PreparePasswords(psQueryPolicyRule, PreparePasswordsMode.Hash);
                                    // Every offered rule gets this hash-only entry, even when it
                                    // is unchanged. It carries no value, so ApplyChanges skips it
                                    // unless it is tagged Delete.
                                    res.Rules.Add(new ReplicationHash
                                    {
                                        Id = psQueryPolicyRule.RuleId.ToString(),
                                        Hash = HashUtils.CalculateHash(psQueryPolicyRule.ToXml(false))
                                    });
                                    string pubId = psQueryPolicyRule.RuleId.ToString();
                                    var ruleHash = HashUtils.CalculateHash(psQueryPolicyRule.ToXml(false));
                                    var origRuleInfo = servRuleList.Find(f => f.Id == pubId);
                                    // A rule is sent in full when the subscriber lacks it or its
                                    // Hash-mode hash differs. Example: the subscriber reports rule
                                    // R with hash H1 and the local hash is H2, so R is sent. If
                                    // both are H1, only the hash-only entry above goes out.
                                    if (origRuleInfo == null || !origRuleInfo.Hash.SequenceEqual(ruleHash))
                                    {
                                        // The transferred copy is stamped with this server's id as
                                        // OriginatorId. Because both sides clear
                                        // ReplicationParameters before hashing, the stamp does not
                                        // affect later comparisons.
                                        clonedRule.ReplicationParameters = new ReplicationParameters
                                        {
                                            OriginatorId = serverId
                                        };
                                        psQueryPolicyRule = PreparePasswords(clonedRule,PreparePasswordsMode.Transfer);
                                        var ruleData = psQueryPolicyRule.ToXml(false);
                                        // The hash here is over the Transfer-mode XML actually
                                        // sent, which is what ApplyChanges recomputes; it is not
                                        // the Hash-mode hash used for comparison.
                                        res.Rules.Add(new ReplicationHash
                                        {
                                            Id = pubId,
                                            Hash = HashUtils.CalculateHash(ruleData),
                                            Value = ruleData
                                        });
                                    }
                                }
                            }
                        }
                    }
                    foreach (ReplicationHash sourceRule in servRuleList)
                    {
                        // A Guid.Parse failure on a subscriber rule id aborts the reply through
                        // the catch below.
                        if (!publishingRules.Contains(Guid.Parse( sourceRule.Id)))
                        {
                            res.Rules.Add(new ReplicationHash
                            {
                                Id = sourceRule.Id,
                                Hash = null,
                                Value = string.Empty,
                                Tag = ReplicationTagEnum.Delete
                            });
                        }
                    }

                    #endregion

                    // The subscriber's info is recorded only after the whole reply is built, so a
                    // failed exchange does not update the subscriber's sync time.
                    db.UpdateSubscriberInfo(new SubscriberInfo
                    {
                        Id = subscriberId,
                        DisplaName = subscriberName,
                        Ip = ipAddress,
                        SyncAtDate = DateTime.UtcNow
                    });

                    return Misc.Compress.Zip(res.ToXml());
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "ProcessReplicationChanges>>");
                }
                return null;
            }
        }

        /// <summary>
        /// Produces the subscriber's side of the exchange. Every item goes in with its id and hash
        /// but no value, zipped as ReplicationInfo XML for ProcessReplicationChanges. The ids and
        /// serializations must match those the publisher hashes, or every item will look changed.
        /// Unlike the publisher method it has no catch, so exceptions reach the caller. Concurrent
        /// calls on the same instance are serialized by locking on the instance.
        /// </summary>
        public byte[] GetSubscriberState(DbManager db)
        {
            lock (this)
            {
                // All six lists are created even when a section adds nothing, so the publisher can
                // iterate them. The publisher also substitutes empty lists when the XML yields
                // null for some of them.
                ReplicationInfo res = new ReplicationInfo();
                res.Licenses = new List<ReplicationHash>();
                res.Rules = new List<ReplicationHash>();
                res.Roles = new List<ReplicationHash>();
                res.ExtStatuses = new List<ReplicationHash>();
                res.CustomSettings = new List<ReplicationHash>();
                res.WebQryAdminUnits = new List<ReplicationHash>();

                #region Office365Ext settings
                var office365Ext = db.GetExtSettings("Office365Ext");
                if (office365Ext != null)
                {
                    var licPriceExt = office365Ext.Find(z => z.Id == "Office365_LicensePrice");
                    var pListExt = office365Ext.Find(z => z.Id == "Office365_PrecedenceList");
                    var serviceAddIn = office365Ext.Find(z => z.Id == "Office365_LicenseServicesAddIns");
                    if (licPriceExt != null && licPriceExt.Val != null) 
                    {
                        // A setting with a null value is left out, and the publisher then never
                        // sends that setting. A value must exist locally before it can be kept in
                        // step.
                        res.CustomSettings.Add(
                            new ReplicationHash
                            {
                                Id = "Office365_LicensePrice",
                                Hash = HashUtils.CalculateHash(licPriceExt.Val)
                            });
                    }
                    if (pListExt != null && pListExt.Val != null)
                    {
                        res.CustomSettings.Add(
                           new ReplicationHash
                           {
                               Id = "Office365_PrecedenceList",
                               Hash = HashUtils.CalculateHash(pListExt.Val)
                           });
                    }
                    if (serviceAddIn != null && serviceAddIn.Val != null)
                    {
                        res.CustomSettings.Add(
                           new ReplicationHash
                           {
                               Id = "Office365_LicenseServicesAddIns",
                               Hash = HashUtils.CalculateHash(serviceAddIn.Val)
                           });
                    }
                }
                #endregion

                #region web settings
                var webSetts = db.GetWebSettings();
                if (webSetts!=null)
                {
                    // The four web setting entries are always listed when web settings exist, so
                    // the publisher's compare-only-reported-ids rule can update each of them.
                    res.CustomSettings.Add(
                           new ReplicationHash
                           {
                               Id = "WebStoreJsonAudit",
                               Hash = HashUtils.CalculateHash(webSetts.StoreChangeHistoryJsonAudit.ToString())
                           });
                    res.CustomSettings.Add(
                            new ReplicationHash
                            {
                                Id = "WebBackground",
                                Hash = HashUtils.CalculateHash(webSetts.BackgroundImageName)
                            });
                    res.CustomSettings.Add(
                            new ReplicationHash
                            {
                                Id = "Logo",
                                Hash = HashUtils.CalculateHash(webSetts.LogoImageName)
                            });
                    res.CustomSettings.Add(
                            new ReplicationHash
                            {
                                Id = "WebCustomMessages",
                                Hash =
                                    HashUtils.CalculateHash(JsonConvert.SerializeObject(webSetts.CustomMessages,
                                                                                        Formatting.None))
                            });
                    // The background image hash is listed only when a file path was resolved. The
                    // publisher sends image bytes only for ids listed here.
                    var bckImagePath = themeStorage.GetFSImagePath(webSetts.BackgroundImageName);
                    if (!string.IsNullOrWhiteSpace(bckImagePath))
                    {
                        res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "WebBackgroundImage",
                                    Hash = HashUtils.CalculateFileHash(bckImagePath)
                                });
                    }
                    // The logo image entry depends on the logo name being non-blank, not on the
                    // resolved path as the background check above does.
                    var logImagePath = themeStorage.GetFSImagePath(webSetts.LogoImageName);
                    if (!string.IsNullOrWhiteSpace(webSetts.LogoImageName))
                    {
                        res.CustomSettings.Add(
                                new ReplicationHash
                                {
                                    Id = "LogoImage",
                                    Hash = HashUtils.CalculateFileHash(logImagePath)
                                });
                    }
                }
                #endregion

                #region Attribute  policy
                var attrPolicy = db.GetAttributePolicyInfo();
                if (attrPolicy != null)
                {
                    string attrPolicyInfo = attrPolicy.ToXml(true);
                    res.CustomSettings.Add(
                            new ReplicationHash
                            {
                                Id = "AttrPolicyInfo",
                                Hash = HashUtils.CalculateHash(attrPolicyInfo)
                            });
                }
                #endregion

                #region License info
                var licDic = db.GetLicensesData();
                foreach (KeyValuePair<string, LicenseData> d in licDic)
                {
                    res.Licenses.Add(
                        new ReplicationHash { Id = d.Key, Hash = HashUtils.CalculateHash(d.Value.ToXML())});
                }
                #endregion

                #region Roles 
                var roles = db.GetRoles();
                foreach (RoleData roleData in roles)
                {
                    if (roleData.RoleId != Guid.Parse("ffffffff-0000-0000-0000-ffffffffffff"))
                    {
                        res.Roles.Add(
                            new ReplicationHash { Id = roleData.RoleId.ToString(), Hash = HashUtils.CalculateHash(roleData.ToXml()) });
                    }
                }
                #endregion

                #region AdminUnits
                var webQueryAdminUnits = db.GetWebQueryAdminUnits();
                foreach (AdminUnitWebQuery q in webQueryAdminUnits)
                {
                    res.WebQryAdminUnits.Add(
                        new ReplicationHash {
                            Id = q.AdminUnitId.ToString(),
                            Hash = HashUtils.CalculateHash(JsonConvert.SerializeObject(q))
                        });
                }
                #endregion

                #region ext-enable status
                var extsD = db.GetExtDisabledStatus();
                foreach (KeyValuePair<string, bool> d in extsD)
                {
                    res.ExtStatuses.Add(
                        new ReplicationHash { Id = d.Key, Hash = HashUtils.CalculateHash(d.Value.ToString()) });
                }
                #endregion

                #region Rules
                List<PolicyRule> allRules = new List<PolicyRule>();
                var rulesObj = db.GetRulesObj();
                foreach (PolicyRule pr in rulesObj)
                {
                    allRules.Add(ObjectCopier.Clone(pr));
                }

                // && binds tighter than ||, so a rule is selected if it has a Replication category
                // or a published web form. The customPublishingRules pass below therefore finds
                // nothing new, and the publisher builds the same set in two steps.
                List<Guid> replPublishingRules = allRules.Where(q => (q.Categories != null) && (q.Categories.Find(x => x.Name == "Replication") != null) || ((q as PSQueryPolicyRule).WebFormDefinition != null) && ((q as PSQueryPolicyRule).WebFormDefinition.PublishInfo != null) && (q as PSQueryPolicyRule).WebFormDefinition.PublishInfo.IsPublished).Select(z => z.RuleId).ToList();
                List<Guid> customPublishingRules = allRules.Where(r => ((r as PSQueryPolicyRule).WebFormDefinition != null) && ((r as PSQueryPolicyRule).WebFormDefinition.PublishInfo != null) && (r as PSQueryPolicyRule).WebFormDefinition.PublishInfo.IsPublished).Select(z => z.RuleId).ToList();
                if (customPublishingRules != null && customPublishingRules.Count > 0)
                {
                    foreach (Guid g in customPublishingRules)
                    {
                        if (!replPublishingRules.Contains(g))
                        {
                            replPublishingRules.Add(g);
                        }
                    }
                }

                // The same post-action expansion as on the publisher, so both sides list the same
                // rule ids for the same rules.
                foreach (PolicyRule currentPolicyRule in allRules)
                {
                    PSQueryPolicyRule psQueryPolicyRule = currentPolicyRule as PSQueryPolicyRule;
                    if (psQueryPolicyRule != null)
                    {
                        if (psQueryPolicyRule.Type == RuleTypeHandleEnum.PostAction)
                        {
                            ArrayList sampleList = new ArrayList();
                            HashSet<Guid> iterate = new HashSet<Guid>();
                            iterate.Add(currentPolicyRule.RuleId);
                            Boolean loopDetected = false;
                            RuleManager.AddPostRules(
                                currentPolicyRule,
                                allRules,
                                ref iterate,
                                ref sampleList,
                                true,
                                ref loopDetected);
                            if (sampleList.Count > 0)
                            {
                                foreach (RuleManager.PostRunItem p in sampleList)
                                {
                                    if (!replPublishingRules.Contains(p.Rule.RuleId))
                                    {
                                        replPublishingRules.Add(p.Rule.RuleId);
                                    }
                                }
                            }
                        }
                    }
                }

                // Unlike the publisher, this loop does not skip DoNotReplicate rules. Such a rule
                // that the publisher does not offer is answered with a Delete marker.
                foreach (PolicyRule policyRule in allRules)
                {
                    PSQueryPolicyRule psQueryPolicyRule = policyRule as PSQueryPolicyRule;
                    if (psQueryPolicyRule != null)
                    {
                        if (!Misc.SharedGuids.PredefinedRules.Contains(psQueryPolicyRule.RuleId))
                        {
                            // Here the Hash-mode conversion runs before ReplicationParameters is
                            // cleared, the reverse of the publisher's order. The hashed XML still
                            // has both changes applied, so the two sides produce comparable
                            // hashes.
                            psQueryPolicyRule = PreparePasswords(psQueryPolicyRule, PreparePasswordsMode.Hash);
                            psQueryPolicyRule.ReplicationParameters = null;
                            if ((psQueryPolicyRule.Type == RuleTypeHandleEnum.PostAction) || (psQueryPolicyRule.Type == RuleTypeHandleEnum.PreAction) || replPublishingRules.Contains(psQueryPolicyRule.RuleId))
                            {
                                res.Rules.Add(new ReplicationHash
                                {
                                    Id = psQueryPolicyRule.RuleId.ToString(),
                                    Hash = HashUtils.CalculateHash(psQueryPolicyRule.ToXml(false))
                                });
                            }
                        }
                    }
                }
                #endregion

                return Misc.Compress.Zip(res.ToXml());
            }
        }

        /// <summary>
        /// Applies a publisher reply on the subscriber in a fixed order: custom settings, roles,
        /// licenses, extension flags, rules, then administrative units. Each value is accepted only
        /// if its recomputed hash equals the hash sent with it; mismatches are logged at Error
        /// level and skipped. Writes are not rolled back, so an exception partway leaves earlier
        /// sections stored, logs at Trace level and returns false. True means every section ran
        /// without an exception, not that anything changed.
        /// </summary>
        public bool ApplyChanges(RuleManager rm,byte[] publisherState)
        {
            DbManager dbMgr = rm.DbManager;
            // The web settings and the unzip are read outside the try, so a failing database read
            // or an unreadable blob throws to the caller instead of returning false.
            var webSett = dbMgr.GetWebSettings();
            string pubInfo = Misc.Compress.Unzip(publisherState);
            try
            {
                var pubList = ReplicationInfo.FromXml(pubInfo);
                #region Custom settings
                if (pubList.CustomSettings != null && pubList.CustomSettings.Count > 0)
                {
                    // The three Office 365 settings are gathered first so the extension's settings
                    // are loaded and saved at most once.
                    Dictionary<string, string> settingToSave = new Dictionary<string, string>();
                    var licPrice = pubList.CustomSettings.Find(
                        f => f.Id == "Office365_LicensePrice");
                    if (licPrice != null && licPrice.Value != null &&
                        HashUtils.HashEquals(HashUtils.CalculateHash(licPrice.Value),
                                       licPrice.Hash))
                    {
                        settingToSave.Add("Office365_LicensePrice", licPrice.Value);
                    }
                    var pList = pubList.CustomSettings.Find(
                       f => f.Id == "Office365_PrecedenceList");
                    if (pList != null && pList.Value != null &&
                        HashUtils.HashEquals(HashUtils.CalculateHash(pList.Value),
                                       pList.Hash))
                    {
                        settingToSave.Add("Office365_PrecedenceList", pList.Value);
                    }
                    var serviceAddIn = pubList.CustomSettings.Find(
                       f => f.Id == "Office365_LicenseServicesAddIns");
                    // This setting must be non-blank, while the other two Office 365 settings
                    // accept an empty string.
                    if (serviceAddIn != null && !string.IsNullOrWhiteSpace(serviceAddIn.Value) &&
                        HashUtils.HashEquals(HashUtils.CalculateHash(serviceAddIn.Value),
                                       serviceAddIn.Hash))
                    {
                        settingToSave.Add("Office365_LicenseServicesAddIns", serviceAddIn.Value);
                    }
                    if (settingToSave.Count > 0)
                    {
                        // Received values only overwrite settings that already exist with the same
                        // id. An id with no current entry is dropped, and nothing is saved if the
                        // extension has no settings at all.
                        var oldSets = dbMgr.GetExtSettings("Office365Ext");
                        if (oldSets != null)
                        {
                            foreach (var vp in settingToSave)
                            {
                                var currSetting = oldSets.Find(z => z.Id == vp.Key);
                                if (currSetting != null)
                                {
                                    currSetting.Val = vp.Value;
                                }
                            }
                            dbMgr.SaveExtSettings("Office365Ext", oldSets);
                        }
                    }

                    // The four web setting changes are collected into one object and saved once.
                    // They are applied before the image bytes below, so each image is written
                    // under the name just received.
                    bool saveWebSett = false;
                    var webAT = pubList.CustomSettings.Find(
                        f => f.Id == "WebStoreJsonAudit");
                    if (webAT != null && !string.IsNullOrWhiteSpace(webAT.Value) &&
                        HashUtils.HashEquals(HashUtils.CalculateHash(webAT.Value),
                                       webAT.Hash))
                    {
                        // Boolean.Parse expects the bool.ToString text the publisher sends ("True"
                        // or "False"); any other text throws and aborts the rest of ApplyChanges.
                        Boolean isA = Boolean.Parse(webAT.Value);
                        webSett.StoreChangeHistoryJsonAudit = isA;
                        saveWebSett = true;
                    }
                    var webImg = pubList.CustomSettings.Find(
                        f => f.Id == "WebBackground");
                    // A background name is applied only if it is non-blank and passes
                    // IsPlainFileName, since that name later picks the file the image bytes are
                    // written to.
                    if (webImg != null && !string.IsNullOrWhiteSpace(webImg.Value) &&
                        IsPlainFileName(webImg.Value) &&
                        HashUtils.HashEquals(HashUtils.CalculateHash(webImg.Value),
                                       webImg.Hash))
                    {
                        webSett.BackgroundImageName = webImg.Value;
                        saveWebSett = true;
                    }
                    webImg = pubList.CustomSettings.Find(
                       f => f.Id == "WebCustomMessages");
                    if (webImg != null && !string.IsNullOrWhiteSpace(webImg.Value) &&
                        HashUtils.HashEquals(HashUtils.CalculateHash(webImg.Value),
                                       webImg.Hash))
                    {
                        List<CustomMessage> pmes = JsonConvert.DeserializeObject<List<CustomMessage>>(webImg.Value);
                        webSett.CustomMessages = pmes;
                        saveWebSett = true;
                    }
                    webImg = pubList.CustomSettings.Find(
                        f => f.Id == "Logo");
                    // Unlike the background, the logo name is not required to be non-blank, so an
                    // empty logo name with a matching hash is applied.
                    if (webImg != null &&
                        IsPlainFileName(webImg.Value) &&
                        HashUtils.HashEquals(HashUtils.CalculateHash(webImg.Value),
                                       webImg.Hash))
                    {
                        webSett.LogoImageName = webImg.Value;
                        saveWebSett = true;
                    }

                    if (saveWebSett)
                    {
                        dbMgr.SaveWebSettings(webSett);
                    }

                    var webImgB64 = pubList.CustomSettings.Find(
                        f => f.Id == "WebBackgroundImage");
                    // The Base64 payload is hashed as decoded bytes to match the publisher's file
                    // hash. The target name is checked again because it may come from current
                    // settings rather than this reply.
                    if (webImgB64 != null &&
                        IsPlainFileName(webSett.BackgroundImageName) &&
                        HashUtils.HashEquals(HashUtils.CalculateHashFromBase64(webImgB64.Value),
                                       webImgB64.Hash))
                    {
                        // Overwrites any existing file at that path with the received bytes.
                        File.WriteAllBytes(themeStorage.GetFSImagePath(webSett.BackgroundImageName), Convert.FromBase64String(webImgB64.Value)); 
                    }

                    webImgB64 = pubList.CustomSettings.Find(
                        f => f.Id == "LogoImage");
                    if (webImgB64 != null &&
                        IsPlainFileName(webSett.LogoImageName) &&
                        HashUtils.HashEquals(HashUtils.CalculateHashFromBase64(webImgB64.Value),
                                       webImgB64.Hash))
                    {
                        File.WriteAllBytes(themeStorage.GetFSImagePath(webSett.LogoImageName), Convert.FromBase64String(webImgB64.Value));
                    }

                     var attrPolicy = pubList.CustomSettings.Find(
                        f => f.Id == "AttrPolicyInfo");
                    // A matching policy replaces the current one in the database. The roles cache
                    // is then cleared so role lookups stop using the old policy.
                    if (attrPolicy != null 
                        && !string.IsNullOrWhiteSpace(attrPolicy.Value) 
                        && HashUtils.CalculateHash(attrPolicy.Value).SequenceEqual( attrPolicy.Hash))
                    {
                        AttributePolicyHolder ap = dbMgr.GetAttributePolicyInfo();
                        ap = AttributePolicyHolder.FromXml(attrPolicy.Value);
                        dbMgr.SaveAttributePolicyInfo(ap);
                        if (rm.RolesManager != null)
                        {
                            rm.RolesManager.ClearCache();
                        }
                    }
                }
                #endregion

                #region Role info
                //Save Roles before rules as rules belongs to roles
                if (pubList.Roles != null && pubList.Roles.Count > 0)
                {
                    Boolean rolesChanged = false;
                    foreach (ReplicationHash r in pubList.Roles)
                    {
                        if (!string.IsNullOrWhiteSpace(r.Value))
                        {
                            if (HashUtils.CalculateHash(r.Value).SequenceEqual(r.Hash))
                            {
                                RoleData currentRole = RoleData.FromXml(r.Value);
                                // Built-in system roles are never overwritten, but rolesChanged is
                                // still set, so the cache is cleared even if the only incoming
                                // role was skipped.
                                if (currentRole.RoleType != RoleTypeEnum.SysBuiltIn)
                                {
                                    dbMgr.UpdateRole(currentRole);
                                }
                                rolesChanged = true;
                            }
                            else
                            {
                                PolicyManagerWindowsService.GetLog()
                                                           .Error("ApplyChanges>>Wrong role hash {0}", r.Id);
                            }
                        }
                    }
                    if (rolesChanged && rm.RolesManager != null)
                    {
                        rm.RolesManager.ClearCache();
                    }
                }
                #endregion

                #region License info
                if (pubList.Licenses != null && pubList.Licenses.Count > 0)
                {
                    Boolean licChanged = false;
                    foreach (ReplicationHash lic in pubList.Licenses)
                    {
                        if (!string.IsNullOrWhiteSpace(lic.Value))
                        {
                            if (HashUtils.CalculateHash(lic.Value).SequenceEqual(lic.Hash))
                            {
                                // Each license is stored under the publisher's key. License state
                                // is refreshed once after the loop rather than per license.
                                LicenseData ld = LicenseData.FromXml(lic.Value);
                                dbMgr.SaveLicense(lic.Id, ld);
                                licChanged = true;
                            }
                            else
                            {
                                PolicyManagerWindowsService.GetLog()
                                                           .Error("ApplyChanges>>Wrong license hash {0}", lic.Id);
                            }
                        }
                    }
                    if (licChanged)
                    {
                        rm.UpdateLicenseInfo();
                    }
                }
                #endregion

                #region Ext enable status
                if (pubList.ExtStatuses != null && pubList.ExtStatuses.Count > 0)
                {
                    Boolean extChanged = false;
                    foreach (ReplicationHash ext in pubList.ExtStatuses)
                    {
                        if (!string.IsNullOrWhiteSpace(ext.Value))
                        {
                            if (HashUtils.CalculateHash(ext.Value).SequenceEqual(ext.Hash))
                            {
                                // bool.Parse reverses the publisher's bool.ToString text. Example:
                                // "False" stores the flag as false for that extension id.
                                bool extL = bool.Parse(ext.Value);
                                dbMgr.SetExtDisabledStatus(ext.Id, extL);
                                extChanged = true;
                            }
                            else
                            {
                                PolicyManagerWindowsService.GetLog()
                                                           .Error("ApplyChanges>>Wrong extStatus hash {0}", ext.Id);
                            }
                        }
                    }
                    if (extChanged)
                    {
                        // A changed extension flag invalidates cached commandlet info, marks every
                        // PowerShell session for rebuild, empties the execution queue and clears
                        // the roles cache, so nothing keeps running with the old extension set.
                        rm.ResetAllComandLetsInfos();
                        rm.PsSessionManager.MarkAlltoRebuild();
                        rm.ClearExecutionQueue();
                        if (rm.RolesManager != null)
                        {
                            rm.RolesManager.ClearCache();
                        }
                    }
                }
                #endregion

                #region rules
                if (pubList.Rules != null && pubList.Rules.Count > 0)
                {
                    // The existing rules are read once before the loop. Whether a rule is added or
                    // updated is decided against this snapshot, not against rules added earlier in
                    // the same loop.
                    var srcRules = dbMgr.GetRulesObj();

                    foreach (ReplicationHash r in pubList.Rules)
                    {
                        // Delete markers are handled before the value check because they carry an
                        // empty value. The hash-only entries the publisher sends for unchanged
                        // rules have no value and fall through both branches.
                        if (((r.Tag & ReplicationTagEnum.Delete) == ReplicationTagEnum.Delete))
                        {
                            dbMgr.DeleteRule(r.Id);
                        }
                        else if (!string.IsNullOrWhiteSpace(r.Value))
                        {
                            if (HashUtils.CalculateHash(r.Value).SequenceEqual(r.Hash))
                            {
                                PolicyRule rule = PolicyRule.FromXml(r.Value);
                                // Credentials in the received rule are converted with TransferBack
                                // mode before it is stored. The publisher sent the rule after
                                // converting it with Transfer mode.
                                rule = PreparePasswords(rule as PSQueryPolicyRule, PreparePasswordsMode.TransferBack);
                                if (srcRules.Find(q => q.RuleId == rule.RuleId) == null)
                                {
                                    dbMgr.AddRule(rule.RuleId.ToString(), rule.ToXml(false));
                                }
                                else
                                {
                                    dbMgr.UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
                                }
                            }
                            else
                            {
                                PolicyManagerWindowsService.GetLog()
                                                           .Error("ApplyChanges>>Wrong rules hash {0}", r.Id);
                            }
                        }
                    }
                    // The roles cache is cleared whenever the reply has any rule entries, even if
                    // every entry was skipped.
                    if (rm.RolesManager != null)
                    {
                        rm.RolesManager.ClearCache();
                    }
                }
                #endregion

                #region administrative units
                if (pubList.WebQryAdminUnits != null && pubList.WebQryAdminUnits.Count > 0)
                {
                    bool adminUnitChanged = false;
                    foreach (ReplicationHash r in pubList.WebQryAdminUnits)
                    {
                        // Deletion uses HasFlag here, which tests the same Delete bit the rules
                        // section tests with a mask.
                        if (r.Tag.HasFlag(ReplicationTagEnum.Delete))
                        {
                            dbMgr.DeleteAdminUnit(Guid.Parse(r.Id));
                        }
                        else if (!string.IsNullOrWhiteSpace(r.Value))
                        {
                            if (HashUtils.CalculateHash(r.Value).SequenceEqual(r.Hash))
                            {
                                AdminUnitWebQuery adminUnitQuery = JsonConvert.DeserializeObject<AdminUnitWebQuery>(r.Value);
                                // UpdateAdminUnit is used both for units the subscriber already
                                // has and for new ones; no add-or-update branch is made here.
                                dbMgr.UpdateAdminUnit(adminUnitQuery);
                                adminUnitChanged = true;
                            }
                            else
                            {
                                PolicyManagerWindowsService.GetLog().Error("ApplyChanges>>Wrong AU hash {0}", r.Id);
                            }
                        }
                    }
                    if (adminUnitChanged && rm.RolesManager != null)
                    {
                        rm.RolesManager.ClearCache();
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ApplyChanges>>");
                return false;
            }
            return true;
        }
    }
}
