/*
 * Selects trial users for license optimization, totals cost and savings for each optimization
 * model, reads and updates one user's optimization record, and turns a stored model into display
 * data. The single-user methods share one sequence: fetch the user's optimization row from the
 * database manager, apply the same admin-unit access rule, then read or write.
 * LoGetLicenseAdvisorUser attaches a "resultModel" blob to the user it returns and passes it to
 * BuildLoModel, which fills it using LoBuildUserActivity, LicenseCache and the tenant plan id
 * list. SelectTrialUsers works only on the LoModel list it is given and changes TrialModeUser in
 * place.
 */
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;
using System.Xml.XPath;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.DB;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Cyverex.PolicyManager.Events.Handlers.Internal;
using Cyverex.PolicyManager.Exceptions;
using Cyverex.PolicyManager.HealthCheckModel;
using Cyverex.PolicyManager.Licenses;
using Cyverex.PolicyManager.Licenses.Optimization;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Model.Event;
using Cyverex.PolicyManager.Services;
using Cyverex.PolicyManager.Tracing;
using Cyverex.PolicyManager.Utils.ExchangeManagement;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        /// <summary>
        /// Marks up to count models that are not yet in trial as trial users (TrialModeUser = 1),
        /// taking them round-robin across groups so one license combination cannot fill every slot.
        /// Models without a recommendation form one group, and the rest are grouped by license set.
        /// Each group gives up its highest cost saving first. With count = 3, a no-recommendation
        /// list [a,b], G1 [c] and G2 [d,e], the picks are a, then c (G1 is emptied and dropped),
        /// then d. A count of zero or less marks nothing.
        /// </summary>
        private void SelectTrialUsers(List<LoModel> models, int count)
        {
            // Groups of models that have a recommendation, keyed case-insensitively by license
            // set.
            var lookup = new Dictionary<string, List<LoModel>>(StringComparer.OrdinalIgnoreCase);
            // Models with no recommended licenses; this list is always first in the rotation.
            var tb = new List<LoModel>();

            foreach (var model in models)
            {
                // Models already in trial (nonzero) are never grouped, picked or counted.
                if (model.TrialModeUser == 0)
                {
                    if (!(model.RecommenedLicenses?.Length > 0))
                    {
                        // No list can supply more than count picks, so each is capped at count.
                        // The cap keeps the first count models in input order, before sorting, not
                        // the best count.
                        if (tb.Count < count)
                        {
                            tb.Add(model);
                        }
                    }
                    else
                    {
                        // The key is the assigned license ids joined by ":", or "-" plus the
                        // recommended licenses when none are assigned, so the two kinds of key
                        // cannot collide; e.g. assigned [x,y] gives "x:y" and recommended only [z]
                        // gives "-z".
                        var key = model.AssignedLicenses != null
                        ? string.Join(":", model.AssignedLicenses.Select(a => a.Id))
                        : "-" + string.Join(":", model.RecommenedLicenses);

                        if (!lookup.TryGetValue(key, out var users))
                            lookup[key] = users = new List<LoModel>();

                        if (users.Count < count)
                        {
                            users.Add(model);
                        }
                    }
                }
            }

            // Sorting puts the largest cost saving at index 0, which is the element the rotation
            // below removes.
            tb.Sort(Optimizer.ModelCostSavingDescComparerInstance);

            foreach (var gpl in lookup)
                gpl.Value.Sort(Optimizer.ModelCostSavingDescComparerInstance);

            var ll = new List<List<LoModel>>();
            ll.Add(tb);
            // Groups follow tb in the dictionary's enumeration order.
            ll.AddRange((ICollection<List<LoModel>>) lookup.Values);

            var totalScheduled = 0;
            var index = 0;

            // Stops once count picks are made or every list is used up; while ll is non-empty,
            // index always points into it.
            while (totalScheduled < count && index < ll.Count)
            {
                if (ll[index].Count > 0)
                {
                    // Each visit takes only the head of the current list, because the inner loop
                    // body runs at most once and exits by break.
                    var j = 0;
                    while (j < ll.Count)
                    {
                        // Every listed model had TrialModeUser 0 when it was gathered, so this
                        // counts each pick.
                        if (ll[index][j].TrialModeUser == 0)
                            totalScheduled++;

                        ll[index][j].TrialModeUser = 1;
                        ll[index].RemoveAt(j);
                        break;
                    }
                }

                // After an emptied list is removed, index already points at the next list, and it
                // wraps to 0 if the removed list was last.
                if (ll[index].Count == 0)
                {
                    ll.RemoveAt(index);
                    if (index == ll.Count) index = 0;
                }
                else if (++index >= ll.Count)
                {
                    index = 0;
                }
            }
        }
        
        
        /// <summary>
        /// Passes the call straight to the database manager.
        /// </summary>
        public IEnumerable<Guid> LoGetModelGuids() => _dbManager.LoGetModelGuids();

        /// <summary>
        /// Builds one entry per optimization model guid, adding up current cost and recommended
        /// saving over the non-excluded users of the given admin unit. Keys are model guids as
        /// strings, and a null guid list gives an empty table. Amounts are rounded to whole units,
        /// and each yearly figure is the sum times 12.
        /// </summary>
        public Hashtable LoCalcReport(Guid adminUnit)
        {
            var ret = new Hashtable();

            var modelGuids = _dbManager.LoGetModelGuids();

            if (modelGuids != null)
            {
                foreach (var guid in modelGuids)
                {
                    var queryInfo = new SAQueryInfo
                    {
                        MaxResults = -1,
                        AdminUnit = adminUnit.ToString(),
                        OptimizationModel = guid.ToString(),
                        ExistsInModelOnly = true
                    };

                    var users = _dbManager.GetLicenseOptimizationUsersTable(queryInfo, false);

                    double assigned = 0, potentialOptimization = 0;

                    if (users != null)
                    {
                        foreach (var user in users)
                        {
                            var data = user.GetModel();
                            if (data != null)
                            {
                                var model = new LoModel()
                                {
                                    Data = data.Data
                                };

                                if (model.Excluded == 0)
                                {
                                    assigned += model.CurrentCost;
                                    potentialOptimization += model.RecommenedCostSaving;
                                }
                            }
                        }
                    }

                    // Saving as a percentage of current cost, or 0 when nothing is assigned so
                    // there is no division by zero; e.g. 50 saved out of 200 gives 25.
                    var ratio = 100 * (assigned == 0 ? 0 : potentialOptimization / assigned);

                    // Ratios below 1 keep two decimals, so a small saving such as 0.456 shows as
                    // 0.46 and not 0.
                    ret[guid.ToString()] = new Hashtable()
                    {
                        ["Assgined"] = Math.Round(assigned, 0),
                        ["Assgined_Year"] = Math.Round(assigned * 12, 0),
                        ["PotentialOptimization"] = Math.Round(potentialOptimization, 0),
                        ["PotentialOptimization_Year"] = Math.Round(potentialOptimization * 12, 0),
                        ["Optimization"] = ratio < 1 ? Math.Round(ratio, 2) : Math.Round(ratio, 0),
                    };
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns null, not an empty sequence, when no database manager is set, so callers must
        /// check for null.
        /// </summary>
        public IEnumerable<Guid> SaGetOfficeUserAdminUnits(Guid userGuid)
        {
            if (_dbManager != null)
                return _dbManager.SaGetOfficeUserAdminUnits(userGuid);
            return null;
        }

        /// <summary>
        /// Returns null in the same way when the database manager is missing.
        /// </summary>
        public IEnumerable<Guid> SaGetUserAdminUnits(Guid userGuid)
        {
            if (_dbManager != null)
                return _dbManager.SaGetUserAdminUnits(userGuid);
            return null;
        }

        /// <summary>
        /// Finds the user by directory guid.
        /// </summary>
        public LoObjectInfo LoGetLicenseAdvisorUser(Guid userGuid, string modelId, ExecutionOperationContextInfo executionContext)
        {
            return LoGetLicenseAdvisorUser(userGuid, false, modelId, executionContext);
        }

        /// <summary>
        /// Finds the user by office guid.
        /// </summary>
        public LoObjectInfo LoGetLicenseAdvisorOfficeUser(Guid userGuid, string modelId, ExecutionOperationContextInfo executionContext)
        {
            return LoGetLicenseAdvisorUser(userGuid, true, modelId, executionContext);
        }

        /// <summary>
        /// Fetches one user's row for the model, checks access, then attaches a "resultModel" blob
        /// built from the stored model. Returns null when the user is not in the model, and throws
        /// SecurityException when access is denied.
        /// </summary>
        private LoObjectInfo LoGetLicenseAdvisorUser(Guid userGuid, bool isOffice, string modelId, ExecutionOperationContextInfo executionContext)
        {
            PolicyManagerWindowsService.GetLog().Trace("LoGetLicenseAdvisorUser>>");

            var dbMan = _dbManager;

            // 1. Get the user object
            var queryInfo = new SAQueryInfo
            {
                FilterByGuids = isOffice ? null : new[] { userGuid },
                FilterByOfficeGuids = !isOffice ? null : new[] { userGuid },
                OptimizationModel = modelId,
                ExistsInModelOnly = true
            };

            // Only the first matching row is used.
            var user = dbMan.GetLicenseOptimizationUsersTable(queryInfo, true)
                ?.FirstOrDefault();

            if (user == null) return null;

            // 2. Check access rights
            if (user.AdminUnits != null && user.AdminUnits.Length > 0)
            {
                // When the user has admin units, a UserManager role passes at once, and any other
                // role needs at least one of those units in its allowed list.
                if (!executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.UserManager))
                {
                    if (!user.AdminUnits.Any(executionContext.AccessList.AllowedRules.Contains))
                    {
                        throw new SecurityException();
                    }
                }
            }
            else if (!executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.UserManager))
            {
                // A user with no admin units is open only to a UserManager role.
                throw new SecurityException();
            }

            // The blob is added to user.Data before the model check, so the returned user always
            // carries it, even when it stays unfilled because there is no modeling data.
            var modelBlob = new JsonBlobStore() { Id = "resultModel" };
            user.Data[modelBlob.Id] = modelBlob;

            if (user.GetModel()?.Data != null)
            {
                // A new LoModel wraps the stored data so that BuildLoModel can read its typed
                // properties.
                var model = new LoModel()
                {
                    Data = user.GetModel()?.Data
                };

                BuildLoModel(modelBlob, model);
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace($"LoGetLicenseAdvisorUser Modeling data is empty");
            }

            PolicyManagerWindowsService.GetLog().Trace("LoGetLicenseAdvisorUser<< ");

            return user;
        }

        /// <summary>
        /// Uses the same access rule as LoGetLicenseAdvisorUser but finds the user only by
        /// directory guid. A missing user is logged and skipped, not reported to the caller.
        /// </summary>
        public void LoSetExcluded(Guid userGuid, string modelId, bool excluded, ExecutionOperationContextInfo executionContext)
        {
            PolicyManagerWindowsService.GetLog().Trace("LoSetExcluded>>");

            var dbMan = _dbManager;

            // 1. Get the user object
            var queryInfo = new SAQueryInfo
            {
                FilterByGuids = new[] { userGuid },
                OptimizationModel = modelId,
                ExistsInModelOnly = true
            };

            var user = dbMan.GetLicenseOptimizationUsersTable(queryInfo, true)
                ?.FirstOrDefault();

            if (user == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("LoSetExcluded User not found");
                return;
            }

            // 2. Check access rights
            if (user.AdminUnits != null && user.AdminUnits.Length > 0)
            {
                if (!executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.UserManager))
                {
                    if (!user.AdminUnits.Any(executionContext.AccessList.AllowedRules.Contains))
                    {
                        throw new SecurityException();
                    }
                }
            }
            else if (!executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.UserManager))
            {
                throw new SecurityException();
            }

            _dbManager.LoSetExcluded(modelId, userGuid, excluded);

            PolicyManagerWindowsService.GetLog().Trace("LoSetExcluded<<");
        }

        /// <summary>
        /// Checks access like LoSetExcluded, then stores state, score, saving and licenses. In the
        /// licenses table each key is a plan id and each value is one bundle id or a list of them.
        /// </summary>
        public void LoSetData(Guid userGuid, string modelId, int state, double score, double costSaving, Hashtable licenses, ExecutionOperationContextInfo executionContext)
        {
            PolicyManagerWindowsService.GetLog().Trace("LoSetData>>");

            var dbMan = _dbManager;

            // 1. Get the user object
            var queryInfo = new SAQueryInfo
            {
                FilterByGuids = new[] { userGuid },
                OptimizationModel = modelId,
                ExistsInModelOnly = true
            };

            var user = dbMan.GetLicenseOptimizationUsersTable(queryInfo, true)
                ?.FirstOrDefault();

            if (user == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("LoSetData User not found");
                return;
            }

            // 2. Check access rights
            if (user.AdminUnits != null && user.AdminUnits.Length > 0)
            {
                if (!executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.UserManager))
                {
                    if (!user.AdminUnits.Any(executionContext.AccessList.AllowedRules.Contains))
                    {
                        throw new SecurityException();
                    }
                }
            }
            else if (!executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.UserManager))
            {
                throw new SecurityException();
            }

            // 3. Prepare model data
            var planIds = new List<string>();
            var bundleIds = new List<string>();
            foreach (DictionaryEntry kv in licenses)
            {
                planIds.Add(kv.Key.ToString());

                // The string test must come first, because a string is itself IEnumerable and
                // would otherwise be split into characters. Values of other types add no bundle
                // ids, so planIds and bundleIds need not line up.
                if (kv.Value is string str)
                {
                    bundleIds.Add((string)kv.Value);
                }
                else if (kv.Value is IEnumerable lst)
                {
                    foreach (var item in lst)
                    {
                        bundleIds.Add(item.ToString());
                    }
                }
            }

            // A state value not defined in OptimizationState becomes None.
            var optState = OptimizationState.None;
            if (Enum.IsDefined(typeof(OptimizationState), (byte)state))
            {
                optState = (OptimizationState)(byte)state;
            }

            _dbManager.LoSetData(modelId, userGuid, optState, score, costSaving, planIds.ToArray(), bundleIds.ToArray());

            PolicyManagerWindowsService.GetLog().Trace("LoSetData<<");
        }

        /// <summary>
        /// Fills targetBlob with CurOptimizationModel, OptimizationModels and OptimizationModelData
        /// from the model's bundles. Each bundle gives a label entry, a list of property rows and
        /// its verified options, stored under the bundle id, so a later bundle with the same id
        /// overwrites an earlier one. With no bundles the blob gets a null current model, an empty
        /// array and an empty table.
        /// </summary>
        private void BuildLoModel(JsonBlob targetBlob, LoModel model)
        {
            // Built once and shared by every bundle's entry.
            var userActivity = LoBuildUserActivity(model.UserActivity);

            // Current service options by id, case-insensitive; if an id repeats, the last option
            // is kept.
            var currBundles = new Dictionary<string, LoServiceOption>(StringComparer.OrdinalIgnoreCase);
            if (model.CurrentServiceOptions != null)
            {
                foreach (var item in model.CurrentServiceOptions)
                {
                    currBundles[item.Id] = item;
                }
            }

            var bundleData = new Hashtable();
            var optimizationModels = new List<object>();
            object curModel = null;
            if (model.Bundles != null)
            {
                // The source licenses and cost are the same for every bundle, so they are
                // formatted once, outside the loop.
                var sourceLicenses = LoHelper.ResolveLicenseShortName(model.AssignedLicenses?.Select(a => a.Id).ToArray(), LicenseCache);
                var sourceCost = LoHelper.FormatPrice(model.CurrentCost, model.CurrencyFormat);
                foreach (var bundle in model.Bundles)
                {
                    if (bundle != null)
                    {
                        var targetLicenses = LoHelper.ResolveLicenseShortName(bundle.Licenses, LicenseCache);
                        var warn = false;
                        var isRevoke = false;
                        if (bundle.Licenses != null && bundle.Licenses.Count() > 0)
                        {
                            foreach (var pid in bundle.Licenses)
                            {
                                // A null tenant plan list skips this check. Otherwise, one bundle
                                // plan missing from the tenant is enough to flag the bundle.
                                if (tenantLicensePlansIds != null && !tenantLicensePlansIds.Contains(pid))
                                {
                                    warn = true;
                                    break;
                                }
                            }
                        }

                        if (warn)
                        {
                            targetLicenses += " (not available in tenant)";
                            isRevoke = true;
                        }

                        // The label reads "source -> target (score%)".
                        var optModel = new { Id = bundle.Id, Name = string.Format("{0} -> {1} ({2}%)", sourceLicenses, targetLicenses, bundle.Score) };
                        optimizationModels.Add(optModel);
                        // The recommended bundle id is matched case-insensitively. If several
                        // bundles match the last one wins, and if none match curModel stays null.
                        if (StringComparer.OrdinalIgnoreCase.Equals(bundle.Id, model.RecommenedBundle))
                            curModel = optModel;

                        var current_version = new List<object>();
                        current_version.Add(new { Text = "Recommendation:", PropertyValue = LoHelper.GetRecommendation(bundle, model.MinRecommendedScore, model.WarnRecommendedScore), Class = "bold" });
                        current_version.Add(new { Text = "Current license(s):", PropertyValue = sourceLicenses, Class = "Source" });
                        current_version.Add(new { Text = "Current cost:", PropertyValue = sourceCost });
                        // The revoke attribute needs targetLicenses to equal Resource.LoRevoke
                        // exactly, so a bundle that received the tenant suffix never gets it.
                        current_version.Add(new { Text = "Target license(s):", PropertyValue = targetLicenses, Class = "Target", DataAttribute = Resource.LoRevoke == targetLicenses ? "revoke" : "", TextClass = isRevoke ? "bold" : string.Empty, TextHighlighted = isRevoke });
                        current_version.Add(new { Text = "New cost:", PropertyValue = LoHelper.FormatPrice(bundle.Cost, model.CurrencyFormat) });
                        // Saving is negative when the bundle costs more than the current licenses;
                        // e.g. a current cost of 30 and a bundle cost of 20 give 10.
                        var savings = model.CurrentCost - bundle.Cost;
                        current_version.Add(new { Text = "Cost savings:", PropertyValue = LoHelper.FormatPrice(savings, model.CurrencyFormat), Class = "none" });
                        current_version.Add(new { Text = "Score:", PropertyValue = bundle.Score + "%" });
                        current_version.Add(new { Text = "Difficulties:", PropertyValue = LoHelper.FormatDifficulties(bundle.Items, currBundles) });

                        object[] verifiedItems = null;
                        // Without bundle items, Options stays null.
                        if (bundle.Items != null)
                        {
                            verifiedItems = LoBuildVerifiedItems(currBundles, bundle, model.AssignedLicenses);
                        }
                        else
                        {
                            PolicyManagerWindowsService.GetLog().Trace($"BuildLoModel Bundle items are empty");
                        }

                        bundleData[bundle.Id] = new { Current = current_version, Options = verifiedItems, Activity = userActivity };
                    }
                }
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace($"BuildLoModel Model bundles are empty");
            }

            targetBlob.Data["CurOptimizationModel"] = curModel;
            targetBlob.Data["OptimizationModels"] = optimizationModels.ToArray();
            targetBlob.Data["OptimizationModelData"] = bundleData;
        }

        /// <summary>
        /// Turns activity items into hashtables of display strings; a null input gives an empty
        /// array.
        /// </summary>
        private object[] LoBuildUserActivity(LoUserActivityItem[] userActivity)
        {
            var list = new List<object>();
            if (userActivity != null)
            {
                foreach (var item in userActivity)
                {
                    var o = new Hashtable();

                    o["Activitytype"] = LoHelper.ResolveUserActivityDisplayName(item.Id);
                    o["Threshold"] = item.Threshold;
                    o["Lastactivity"] = LoHelper.ResolveDaysAgo(item.DaysAgo);
                    o["Status"] = LoHelper.ResolveStatus(item);
                    // The timestamp is shown in local time on a 12-hour clock, with the AM/PM text
                    // taken from the current culture; a missing timestamp becomes an empty string.
                    o["Timestamp"] = item.Timestamp != null ? item.Timestamp.Value.ToLocalTime().ToString("dd.MM.yyyy h:mm tt") : string.Empty;

                    list.Add(o);
                }
            }

            return list.ToArray();
        }
    }
}
