/*
 * Serves directory-browsing requests: it lists the domain controllers of a domain, and it
 * enumerates Active Directory and AD LDS containers for a picker. Each public method first reads
 * the managed-domain settings and returns an empty list when there are none. It then locks on this
 * RuleManager, runs helper PowerShell functions in the AD helper session and casts the objects
 * they return into result records. Any failure inside the lock reaches the caller as a
 * FaultException that carries only the message. On the first call, browsing builds a cache of
 * local domains, trusted domains and AD LDS naming contexts in _ouBrowserCacheInfo, and later
 * calls reuse it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Security.Principal;
using Cyverex.Api.Core;
using Cyverex.Api.Core.Contracts;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Misc;
using System.ComponentModel.DataAnnotations;
using System.ServiceModel;
using Cyverex.Plugins.Loader;
using Cyverex.Plugins.Common;
using System.Threading;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        public List<DCGridRecord> GetDCsbyDomain(string domain, DcFlagsEnum flags)
        {
            var domainsRootNode = CPSHost.GetCurrentManagedDomainSettings(_dbManager);
            // A blank domain or no managed domains returns an empty list without taking the lock
            // or touching PowerShell.
            if (domainsRootNode == null || domainsRootNode.Domains == null || domainsRootNode.Domains.Count == 0 || string.IsNullOrWhiteSpace(domain))
                return new List<DCGridRecord>();

            List<DCGridRecord> ret = new List<DCGridRecord>();
            // Serializes every call that drives the helper session's PowerShell, so one caller's
            // commands and error stream do not mix with another's. The finally block releases the
            // lock on every path.
            Monitor.Enter(this);
            try
            {
                var session = GetADHelperSession();
                var ps = session.GetPowerShell();
                var modules = session.GetModules();
                // Variables are initialized before the command list is cleared and the
                // call-specific variable is set.
                CPSHost.InitVariables(ps, modules, DbManager);
                ps.Commands.Clear();
                // The domain is passed as a session variable, not spliced into the script text. It
                // is trimmed and stripped of quotes, so " 'corp.local' " becomes corp.local.
                ps.Runspace.SessionStateProxy.PSVariable.Set("TmpDomain",
                    domain.Trim().Replace("'", "").Replace("\"", ""));
                ps.Commands.AddScript("GetDcsByDomain -domain $TmpDomain");

                var res = ps.Invoke();
                var errs = ps.Streams.Error;
                // Any error record makes the call fail with the first error's text, even when
                // results were also produced.
                if (errs != null && errs.Count > 0)
                {
                    throw new Exception(errs[0].ToString());
                }

                if (res != null && res.Count > 0)
                {
                    // Logs the runtime type of the first result, because the script may return a
                    // collection or a single record.
                    PolicyManagerWindowsService.GetLog().Trace("GetDcsByDomain type: " + res[0].BaseObject.GetType().FullName);
                }

                if (res != null && res.Count > 0)
                {

                    // Only the first result is examined. Each element of an enumerable is cast to
                    // DCGridRecord, and a wrong element type throws, which becomes a
                    // FaultException. A result of any other type yields an empty list.
                    if (res[0].BaseObject is IEnumerable)
                    {
                        foreach (var item in (res[0].BaseObject as IEnumerable))
                        {
                            ret.Add((DCGridRecord)item);
                        }
                    }
                    else if (res != null && res[0].BaseObject is DCGridRecord)
                    {
                        ret.Add((DCGridRecord)res[0].BaseObject);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message crosses the service boundary; the exception type and stack
                // trace are dropped.
                throw new FaultException(e.Message);
            }
            finally
            {
                Monitor.Exit(this);
            }
            return ret;
        }

        public List<EnumeratedADObject> BrowseADContainers(string searchPath, OUBroserModeEnum flags)
        {
            ManagedDomainsRootNode domainsRootNode = CPSHost.GetCurrentManagedDomainSettings(_dbManager);
            // Unlike GetDCsbyDomain, a blank searchPath is valid here and means "list the root
            // nodes".
            if (domainsRootNode == null || domainsRootNode.Domains == null || domainsRootNode.Domains.Count == 0)
                return new List<EnumeratedADObject>();

            List<EnumeratedADObject> ret = new List<EnumeratedADObject>();
            Monitor.Enter(this);
            try
            {
                var session = GetADHelperSession();
                HashSet<string> localDomains, trustedDomains;
                Dictionary<string, List<string>> adLdsNamingContexts;
                var ps = session.GetPowerShell();
                // When the cache exists, no discovery scripts run. This method never resets the
                // cache.
                if (_ouBrowserCacheInfo != null)
                {
                    localDomains = _ouBrowserCacheInfo.LocalDomains;
                    trustedDomains = _ouBrowserCacheInfo.TrustedDomains;
                    adLdsNamingContexts = _ouBrowserCacheInfo.AdLdsNamingContexts;
                }
                else
                {
                    // Case-insensitive sets, so "CORP.local" and "corp.local" count as one domain.
                    localDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    trustedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    adLdsNamingContexts = new Dictionary<string, List<string>>();

                    var psA = session.GetPowerShell();
                    psA.Commands.Clear();
                    ps.Commands.Clear();
                    // Its return value is discarded. Its error records are cleared below, so they
                    // do not fail the browse.
                    ps.Commands.AddScript("GetDisabledADDomains");
                    ps.Invoke();

                    string localForest = string.Empty;
                    // Domains of the forest flagged as local go to localDomains. Every other
                    // non-excluded domain goes to trustedDomains.
                    var localMForest = domainsRootNode.Forests.Find(z => z.IsLocalForest);
                    if (localMForest != null)
                        localForest = localMForest.Forest;

                    foreach (var domain in domainsRootNode.Domains)
                    {
                        // Excluded domains appear in neither list.
                        if (!domain.Exclude)
                        {
                            if (domain.Forest == localForest)
                            {
                                if (!localDomains.Contains(domain.Domain))
                                    localDomains.Add(domain.Domain);
                            }
                            else
                            {
                                if (!trustedDomains.Contains(domain.Domain))
                                    trustedDomains.Add(domain.Domain);
                            }
                        }
                    }

                    ps.Commands.Clear();
                    // Clears leftover errors so that the check after GetADLDSNamespaces sees only
                    // that script's errors.
                    if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                        ps.Streams.Error.Clear();

                    var res = ps.AddScript("GetADLDSNamespaces").Invoke();
                    if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                    {
                        throw new Exception(ps.Streams.Error[0].ToString());
                    }

                    // Expects a Hashtable keyed by instance name. Each value is a Hashtable
                    // holding a namingContexts string array and a schemaNamingContext.
                    if (res != null && res.Count > 0 && res[0].BaseObject is System.Collections.Hashtable)
                    {
                        System.Collections.Hashtable adLdsNamingCTX = (System.Collections.Hashtable)res[0].BaseObject;
                        if (adLdsNamingCTX.Count > 0)
                        {
                            foreach (var item in adLdsNamingCTX)
                            {
                                Hashtable currNCTX = adLdsNamingCTX[(string)((DictionaryEntry)item).Key] as Hashtable;
                                if (currNCTX != null)
                                {
                                    string[] namingContexts = currNCTX["namingContexts"] as string[];
                                    // A missing schemaNamingContext throws here and aborts the
                                    // whole browse.
                                    string schemaNamingContext = currNCTX["schemaNamingContext"].ToString();
                                    // Drops the first RDN. For example,
                                    // "CN=Schema,CN=Configuration,DC=x" becomes
                                    // "CN=Configuration,DC=x". Every context containing that text,
                                    // including the schema and configuration partitions, is then
                                    // skipped.
                                    schemaNamingContext = schemaNamingContext.Substring(schemaNamingContext.IndexOf(',') + 1);
                                    if (namingContexts != null && namingContexts.Count() > 0)
                                    {
                                        // An instance with no naming contexts gets no entry. An
                                        // instance whose contexts are all filtered out still gets
                                        // an empty list.
                                        adLdsNamingContexts[(string)((DictionaryEntry)item).Key] = new List<string>();
                                        foreach (var ctx in namingContexts)
                                        {
                                            if (ctx.IndexOf(schemaNamingContext) == -1)
                                                adLdsNamingContexts[(string)((DictionaryEntry)item).Key].Add(ctx);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    ps.Commands.Clear();
                    // The cache is stored only after discovery succeeds. If discovery throws,
                    // nothing is cached and the next call rebuilds it.
                    _ouBrowserCacheInfo = new OUBrowserCacheInfo()
                    {
                        LocalDomains = localDomains,
                        TrustedDomains = trustedDomains,
                        AdLdsNamingContexts = adLdsNamingContexts
                    };
                }

                if (string.IsNullOrWhiteSpace(searchPath))
                {
                    // AllDomains, or the specific flag, selects each group. Each group is added at
                    // most once per call, even when several flags are set.
                    if (flags.HasFlag(OUBroserModeEnum.AllDomains) || flags.HasFlag(OUBroserModeEnum.MyDomain))
                    {
                        foreach (var item in localDomains)
                        {
                            ret.Add(new EnumeratedADObject()
                            {
                                ObjectClass = "domainDNS",
                                Dn = item,
                                DisplayName = CPSHost.GetCanonicalName(item, false)
                            });
                        }
                    }
                    if (flags.HasFlag(OUBroserModeEnum.AllDomains) || flags.HasFlag(OUBroserModeEnum.LocalForestDomains))
                    {
                        foreach (var item in trustedDomains)
                        {
                            ret.Add(new EnumeratedADObject()
                            {
                                ObjectClass = "domainDNS",
                                Dn = item,
                                DisplayName = CPSHost.GetCanonicalName(item, false),
                                Tag = "Trusted"
                            });
                        }
                    }
                    // Each instance becomes a node whose Dn is the literal "ADLDS". Selecting it
                    // calls back with searchPath "ADLDS", which the branch below handles.
                    if (flags.HasFlag(OUBroserModeEnum.ADLDS) && adLdsNamingContexts.Count > 0)
                    {
                        foreach (var item in adLdsNamingContexts)
                        {
                            ret.Add(new EnumeratedADObject()
                            {
                                ObjectClass = "domainADLDS",
                                Dn = "ADLDS",
                                DisplayName = item.Key,
                                Tag = "ADLDS"
                            });
                        }
                    }
                }
                else
                {
                    ps.Commands.Clear();

                    ps.Runspace.SessionStateProxy.PSVariable.Set("TmpStartSearch", searchPath);
                    // Lists the naming contexts of the first dictionary entry only. If there are
                    // none, control falls through and searches "ADLDS" as an ordinary path.
                    if (flags.HasFlag(OUBroserModeEnum.ADLDS) && searchPath == "ADLDS")
                    {
                        if (adLdsNamingContexts != null && adLdsNamingContexts.Count > 0)
                        {
                            var namingContexts = adLdsNamingContexts.First().Value;
                            foreach (var dc in namingContexts)
                            {
                                // Shows the value of the first RDN and keeps escaped commas.
                                // "CN=Apps\,Test,DC=x" becomes "Apps\,Test,DC=x", then
                                // "Apps~^@^~Test,DC=x", and splits to "Apps~^@^~Test", which is
                                // restored to "Apps\,Test".
                                string strippedDc = dc.Substring(dc.IndexOf("=") + 1);
                                strippedDc = strippedDc.Replace("\\,", "~^@^~");
                                strippedDc = strippedDc.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0].Replace("~^@^~", "\\,");

                                ret.Add(new EnumeratedADObject()
                                {
                                    ObjectClass = "container",
                                    Dn = dc,
                                    DisplayName = strippedDc,
                                    Tag = "ADLDS"
                                });
                            }
                            // This returns from inside the try, and the finally block still
                            // releases the lock.
                            return ret;
                        }
                    }

                    bool adlds = false;




                    // The search is treated as AD LDS when searchPath contains any naming context
                    // of the first instance, for example a container below that partition.
                    if (flags.HasFlag(OUBroserModeEnum.ADLDS) && adLdsNamingContexts != null && adLdsNamingContexts.Count > 0)
                    {
                        if (adLdsNamingContexts.First().Value.Find(z => searchPath.IndexOf(z) != -1) != null)
                        {
                            adlds = true;
                        }
                    }
                    ps.Runspace.SessionStateProxy.PSVariable.Set("TmpAdlds", adlds);
                    // Clears stale errors so that only errors from SearchOUsForPicker fail the
                    // call.
                    if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                        ps.Streams.Error.Clear();
                    ps.AddScript("SearchOUsForPicker -startSearch $TmpStartSearch -adlds $TmpAdlds");

                    var res = ps.Invoke();
                    if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                    {
                        throw new Exception(ps.Streams.Error[0].ToString());
                    }
                    if (res != null && res.Count > 0)
                    {
                        foreach (PSObject item in res)
                        {
                            // Every result must be an EnumeratedADObject; any other type throws
                            // and is reported as a fault.
                            ret.Add((EnumeratedADObject)item.BaseObject);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new FaultException(e.Message);
            }
            finally
            {
                Monitor.Exit(this);
            }
            return ret;
        }

        /// <summary>
        /// A rule is predefined if it is of type P and has no source template, or if its RuleId is
        /// a key in PredefinedUserRules.
        /// </summary>
        private bool IsPredefinedRule(PSQueryPolicyRule psRule)
        {
            if ((psRule.Type == RuleTypeHandleEnum.P && psRule.SourceTemplateRuleId == Guid.Empty) ||
                    SharedGuids.PredefinedUserRules.ContainsKey(psRule.RuleId))
                return true;

            return false;
        }

    }
}
