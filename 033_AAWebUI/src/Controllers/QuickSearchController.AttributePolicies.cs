/*
 * Builds the attribute policy lookup for the quick search page and serves that page.
 * BuildAttrPolicyFullTable reads attribute policy definitions from a CommunicationMgr and filters
 * them against the caller's available query and action rules. It normalizes each policy through
 * FixPVFormatsAndEtc and folds repeated policies for one attribute together with MergePolicyInfo.
 * The result is a table keyed by admin unit, web query, action and property id. Static helpers
 * report the assembly file version and the machine's DNS name, IsUserEnrolled asks the
 * CommunicationMgr about the current directory user, and Index wraps the page in an Impersonate
 * Begin/End pair, logging the user off when Begin returns false.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Security.Claims;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManager.Common.Models.DataModels;
using Cyverex.PolicyManager.Common.Models.MessageModels.ResponseModel;
using System.Text;
using System.Web;
using System.Web.Optimization;
using System.Web.Mvc;
using System.Web.Security;
using System.ServiceModel.Channels;
using Cyverex.PolicyManager.Common.Policies;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Common.Misc;

namespace AAWebUI.Controllers
{
    public partial class QuickSearchController : Controller
    {
        #region Private methods

        /// <summary>
        /// Returns admin unit → web query → action → property id → policy. Any query or action id
        /// that is kept must be a key of avaliableRules, and a query's value there must equal the
        /// admin unit it is filed under. avaliableActionRules limits which actions count for a
        /// query. Definitions flagged for all admin units, queries or actions are stored once under
        /// AllAUMarker or AllMarker rather than expanded.
        /// </summary>
        private Dictionary<string,Dictionary<Guid,Dictionary<Guid,Dictionary<string,AttributePolicyInfo>>>> BuildAttrPolicyFullTable(CommunicationMgr cmg, Dictionary<Guid,string> avaliableRules, Dictionary<Guid, HashSet<Guid>> avaliableActionRules)
        {
            // Admin unit keys here and property id keys at the innermost level compare
            // case-insensitively, while query and action keys are Guids.
            Dictionary<string, Dictionary<Guid, Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>> res = new Dictionary<string, Dictionary<Guid, Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>>(StringComparer.OrdinalIgnoreCase);

            AttributePolicyHolder apd =  cmg.GetAttributePolicyInfo(false);
            if (apd.AttributePolies != null && apd.AttributePolies.Any())
            {
                foreach (AttributePolicySectionData aps in apd.AttributePolies)
                {
                    if (aps.AttributePolicyDefinition == null)
                    {
                        continue;
                    }

                    foreach (AttributePolicyDefinition ga in aps.AttributePolicyDefinition)
                    {
                        // A definition with no admin unit list that is not flagged for all units
                        // adds nothing to the table.
                        List<string> adminUnits = ga.AdminUnit ?? new List<string>();

                        if (ga.AllAdminUnits)
                            adminUnits = new List<string> { AllAUMarker };

                        foreach (var au in adminUnits)
                        {
                            // The admin unit entry is created before any query is filtered, so a
                            // unit whose queries are all rejected still appears with an empty map.
                            if (!res.ContainsKey(au))
                                res[au] = new Dictionary<Guid, Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>>();

                            List<Guid> webQueries = ga.WebQueries ?? new List<Guid>();

                            if (ga.AllWebQueries)
                                webQueries = new List<Guid>() { AllMarker };

                            foreach (var wq in webQueries)
                            {
                                // The fake self-service query skips both rule checks below and is
                                // always kept.
                                if (wq != SharedGuids.FakeSelfServiceQuery && wq != SharedGuids.FakeSelfServiceQuery)
                                {
                                    if (wq != AllMarker)
                                    {
                                        if (!avaliableRules.ContainsKey(wq))
                                            continue;
                                    }
                                    if (au != AllAUMarker)
                                    {
                                        if (wq != AllMarker)
                                        {
                                            // With a specific unit and a specific query, the
                                            // query's owning unit must match exactly as an ordinal
                                            // string. For example, a query owned by "Sales" is
                                            // kept under "Sales" and dropped under "HR".
                                            if (avaliableRules[wq] != au)
                                                continue;
                                        }
                                    }
                                }

                                // Created before actions are filtered, so a kept query can end up
                                // with an empty action map.
                                if (!res[au].ContainsKey(wq))
                                    res[au][wq] = new Dictionary<Guid, Dictionary<string, AttributePolicyInfo>>();

                                List<Guid> actionIds = ga.Actions ?? new List<Guid>();

                                if (ga.AllActions)
                                    actionIds = new List<Guid> { AllMarker };

                                foreach (var act in actionIds)
                                {
                                    // Specific action ids are checked against the same
                                    // avaliableRules keys as queries.
                                    if (act != AllMarker)
                                    {
                                        if (!avaliableRules.ContainsKey(act))
                                            continue;
                                    }

                                    if (act != AllMarker)
                                    {
                                        if (wq != AllMarker)
                                        {
                                            if (wq != SharedGuids.FakeSelfServiceQuery && wq != SharedGuids.FakeSelfServiceQuery)
                                            {
                                                // A query with no entry in avaliableActionRules
                                                // places no limit on actions. For a query that has
                                                // an entry, the action must be in its set. The check
                                                // is skipped for AllMarker actions or queries and
                                                // for the fake self-service query.
                                                if (avaliableActionRules.ContainsKey(wq))
                                                {
                                                    if (!avaliableActionRules[wq].Contains(act))
                                                        continue;
                                                }
                                            }
                                        }
                                    }



                                    // Created before the attribute check, so an action whose
                                    // definition has no attribute info still gets an empty
                                    // property map.
                                    if (!res[au][wq].ContainsKey(act))
                                        res[au][wq][act] = new Dictionary<string, AttributePolicyInfo>(StringComparer.OrdinalIgnoreCase);

                                    if (ga.AttributesInfo == null || !ga.AttributesInfo.Any())
                                    {
                                        continue;
                                    }

                                    foreach (AttributePolicyInfo ai in ga.AttributesInfo)
                                    {
                                        AttributePolicyInfo nai = ai;

                                        // The first occurrence with details is stored as a new,
                                        // normalized object. An occurrence with null details is
                                        // skipped and leaves the slot free for a later definition.
                                        if (!res[au][wq][act].ContainsKey(nai.PropertyId))
                                        {
                                            if (nai.PolicyDetails != null)
                                                res[au][wq][act][nai.PropertyId] = new AttributePolicyInfo
                                                {
                                                    PropertyId = nai.PropertyId,
                                                    PolicyDetails = FixPVFormatsAndEtc(nai.PolicyDetails),
                                                };
                                        }
                                        else
                                        {
                                            // Later definitions for the same property are merged
                                            // over the stored one, so the order of sections and
                                            // definitions decides which values win.
                                            AttributePolicyInfo oai = res[au][wq][act][nai.PropertyId];


                                            if (nai.PolicyDetails != null)
                                                res[au][wq][act][nai.PropertyId] = MergePolicyInfo(oai, new AttributePolicyInfo
                                                {
                                                    PropertyId = nai.PropertyId, PolicyDetails = FixPVFormatsAndEtc(nai.PolicyDetails)
                                                });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // remove prop ids
            foreach (var kvpaus in res)
            {
                foreach (var kvpqs in kvpaus.Value)
                {
                    foreach (var kvpas in kvpqs.Value)
                    {
                        foreach (var kvponeatt in kvpas.Value)
                        {
                            // Every stored object is created in this method, so clearing
                            // PropertyId does not touch the source definitions. The id is still
                            // available as the dictionary key.
                            kvponeatt.Value.PropertyId = null;
                        }
                    }
                }

                
            }
            return res;
        }

        /// <summary>
        /// Remove Prohibited Synbols from the string
        /// </summary>
        /// <param name="input">input string in which we should replase prohibited chars</param>
        /// <returns></returns>
        private static string RemoveProhSynbols(string input)
        {
            // Strips CR, LF, double quotes, < and >, then trims the ends; inner spaces are kept. A
            // null input returns null. For example, " <b>\"x\"\r\n " becomes "bx".
            return input?.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\"", string.Empty).Replace("<", string.Empty).Replace(">", string.Empty).Trim();
        }

        /// <summary>
        /// Returns a new details object and leaves inData unchanged. Text fields are cleaned,
        /// generation XML is converted to a DotNet expression, and the custom and alternate
        /// policies are base64-encoded.
        /// </summary>
        private AttributePolicyDetails FixPVFormatsAndEtc(AttributePolicyDetails inData)
        {
            string pv = inData.PossibleValues;
            if (!string.IsNullOrWhiteSpace(pv))
            {
                // CR is turned into a separator, and any LF left over is stripped per value. For
                // example, "A\r\nb,a, ,<c>" splits into "A", "\nb", "a", " " and "<c>". Cleaning
                // and case-insensitive de-duplication leave A, b and c joined by commas.
                pv = pv.Replace('\r', ',');
                var sp = pv.Split(',');
                HashSet<string> nPv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string p in sp)
                {
                    string s = RemoveProhSynbols(p);
                    if (!string.IsNullOrWhiteSpace(s))
                        nPv.Add(s);
                }

                pv = string.Join(",", nPv);
            }

            string g = inData.Generation;
            if (!string.IsNullOrWhiteSpace(inData.Generation))
            {
                // Only text containing this exact opening tag, including the xsd namespace
                // declaration, is treated as rule XML. The match is ordinal and case-sensitive;
                // any other text passes through as is.
                if (inData.Generation.IndexOf("<GenerationExpresionRule xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"",
                        StringComparison.Ordinal) != -1)
                {
                    // If parsing or conversion fails, g keeps the original Generation text.
                    try
                    {
                        GenerationExpresionRule gg = GenerationExpresionRule.FromXml(g.Trim().Replace("\r", "").Replace("\n", ""));
                        g = gg.GetGenerationExpression(GeneretionExpressionOutputType.DotNet);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            string cp = null;
            if (!string.IsNullOrWhiteSpace(inData.CustomPolicy))
            {
                // The policy text is sent as base64 of its UTF-8 bytes. A null or whitespace-only
                // policy becomes null.
                byte[] bytes = Encoding.UTF8.GetBytes(inData.CustomPolicy);
                cp = Convert.ToBase64String(bytes);
            }

            string agp = null;
            // Any failure in this block, including invalid alternate policy XML, leaves agp null,
            // so the alternate policy is dropped.
            try
            {
                if (!string.IsNullOrWhiteSpace(inData.AltGenerationPolicy))
                {
                    string gp = null;
                    byte[] bytes = Encoding.UTF8.GetBytes(inData.AltGenerationPolicy);
                    AlternateNamePolicy ap = AlternateNamePolicy.FromXml(inData.AltGenerationPolicy);
                    if (!string.IsNullOrWhiteSpace(ap.AlternateGenerationRule))
                    {
                        gp = ap.AlternateGenerationRule;

                        if (ap.AlternateGenerationRule.IndexOf("<GenerationExpresionRule xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"",
                                StringComparison.Ordinal) != -1)
                        {
                            GenerationExpresionRule gg =
                                GenerationExpresionRule.FromXml(ap.AlternateGenerationRule.Trim()
                                    .Replace("\r", "").Replace("\n", ""));
                            gp = gg.GetGenerationExpression(GeneretionExpressionOutputType.DotNet);
                        }

                    }

                    // The format is base64 of the raw policy XML, then "|~~~|", then the
                    // generation rule. The rule is converted when it is rule XML, kept raw
                    // otherwise, and empty when blank because a null gp interpolates as an empty
                    // string.
                    agp = $"{Convert.ToBase64String(bytes)}|~~~|{gp}";
                }
            }
            catch
            {
                // ignored
            }

            // Flags and min/max are copied unchanged. Mask, MaskError, OvrLabel, ProhibitChars and
            // DefaultValue are cleaned here, while PossibleValues was cleaned per value above.
            return new AttributePolicyDetails
            {
                IsRequired = inData.IsRequired,
                IsReadOnly = inData.IsReadOnly,
                IsHidden = inData.IsHidden,
                MinValue = inData.MinValue,
                MaxValue = inData.MaxValue,
                Mask = RemoveProhSynbols(inData.Mask),
                MaskError = RemoveProhSynbols(inData.MaskError),
                OvrLabel = RemoveProhSynbols(inData.OvrLabel),
                Generation = g,
                ProhibitChars = RemoveProhSynbols(inData.ProhibitChars),
                DefaultValue = RemoveProhSynbols(inData.DefaultValue),
                PossibleValues = pv,
                AllowManual = inData.AllowManual,
                CustomPolicy = cp,
                AltGenerationPolicy = agp,
            };
        }

        /// <summary>
        /// Overlays pi2 on pi1 and expects non-null details on both. res shares pi1's PolicyDetails
        /// object, so pi1 is changed in place as well as returned. Flags only move to true, never
        /// back to false, while a non-null min/max or non-blank string from pi2 replaces pi1's
        /// value. Example: pi1 {IsRequired true, Mask "9"} merged with pi2 {IsRequired false, Mask
        /// "", MaxValue 10} gives IsRequired true, Mask "9", MaxValue 10.
        /// </summary>
        private AttributePolicyInfo MergePolicyInfo(AttributePolicyInfo pi1, AttributePolicyInfo pi2)
        {
            var res = new AttributePolicyInfo { PropertyId = pi1.PropertyId, PolicyDetails = pi1.PolicyDetails };

            if (pi2.PolicyDetails.IsRequired == true)
                res.PolicyDetails.IsRequired = pi2.PolicyDetails.IsRequired;


            if (pi2.PolicyDetails.AllowManual == true)
                res.PolicyDetails.AllowManual = pi2.PolicyDetails.AllowManual;

            if (pi2.PolicyDetails.IsReadOnly == true)
                res.PolicyDetails.IsReadOnly = pi2.PolicyDetails.IsReadOnly;

            if (pi2.PolicyDetails.IsHidden == true)
                res.PolicyDetails.IsHidden = pi2.PolicyDetails.IsHidden;

            if (pi2.PolicyDetails.MinValue != null)
                res.PolicyDetails.MinValue = pi2.PolicyDetails.MinValue;

            if (pi2.PolicyDetails.MaxValue != null)
                res.PolicyDetails.MaxValue = pi2.PolicyDetails.MaxValue;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.Mask))
                res.PolicyDetails.Mask = pi2.PolicyDetails.Mask;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.DefaultValue))
                res.PolicyDetails.DefaultValue = pi2.PolicyDetails.DefaultValue;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.PossibleValues))
                res.PolicyDetails.PossibleValues = pi2.PolicyDetails.PossibleValues;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.Generation))
                res.PolicyDetails.Generation = pi2.PolicyDetails.Generation;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.ProhibitChars))
                res.PolicyDetails.ProhibitChars = pi2.PolicyDetails.ProhibitChars;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.MaskError))
                res.PolicyDetails.MaskError = pi2.PolicyDetails.MaskError;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.OvrLabel))
                res.PolicyDetails.OvrLabel = pi2.PolicyDetails.OvrLabel;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.CustomPolicy))
                res.PolicyDetails.CustomPolicy = pi2.PolicyDetails.CustomPolicy;

            if (!string.IsNullOrWhiteSpace(pi2.PolicyDetails.AltGenerationPolicy))
                res.PolicyDetails.AltGenerationPolicy = pi2.PolicyDetails.AltGenerationPolicy;


            return res;
        }

        /// <summary>
        /// Returns false whenever no LDAP path can be derived or any step throws.
        /// </summary>
        private bool IsUserEnrolled()
        {
            bool userEnrolled = false;
            var cmg = CommunicationMgr.GetCommunicationManager(true);
            try
            {
                string ldap = string.Empty;
                var u = System.DirectoryServices.AccountManagement.UserPrincipal.Current;
                var UserDirectoryEntry = u.GetUnderlyingObject() as System.DirectoryServices.DirectoryEntry;
                if (UserDirectoryEntry != null)
                {
                    var xsIndex = UserDirectoryEntry.Path.IndexOf("//", StringComparison.Ordinal); // first //
                    var xsIndexDc = UserDirectoryEntry.Path.IndexOf("DC=", StringComparison.Ordinal); // first DC=
                    if (xsIndex != -1 && xsIndexDc != -1)
                    {

                        ldap = UserDirectoryEntry.Path.Remove(xsIndex + 2, xsIndexDc - xsIndex - 2);
                    }
                }
                                
                
                if (!string.IsNullOrWhiteSpace(ldap))
                {
                    // The enrollment lookup runs only when a domain path was built.
                    userEnrolled = cmg.IsSelfServiceUserEnrolled(ldap);
                }
            }
            catch
            {
                // ignored
            }

            return userEnrolled;
        }
        #endregion



        #region Public methods



        /// <summary>
        /// Get Application version
        /// </summary>
        /// <returns></returns>
        public static string GetVersion()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Reads the file version resource of the assembly file on disk, not the assembly
            // version.
            var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            var version = fileVersionInfo.FileVersion;
            return version;
        }

        /// <summary>
        /// Get FQDN for the machine
        /// </summary>
        /// <returns></returns>
        public static string GetFQDN()
        {
            string hostName = String.Empty;
            try
            {
                string domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                hostName = System.Net.Dns.GetHostName();

                // The domain gets a leading dot only when non-empty. An empty domain leaves the
                // host name unchanged, because EndsWith("") is true.
                if (domainName.Length > 0)
                    domainName = "." + domainName;

                // For example, host "web01" with domain "corp.local" gives "web01.corp.local",
                // while "web01.corp.local" is left as is.
                if (!hostName.EndsWith(domainName))
                {
                    hostName += domainName;
                }
            }
            catch
            {
            }

            // After a failure, this holds whatever had been assigned before the exception, which
            // is empty if the lookup failed before GetHostName.
            return hostName; // return fqdn registered in dns
        }


        #endregion

        /// <summary>
        /// Main page for Quick search
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            // Set before impersonation so the version is in ViewBag whichever path is taken.
            ViewBag.ModuleVersion = ModuleVersion;


            Impersonate imp = new Impersonate();

            try
            {

                // Begin's result decides the path: false logs the event, hands the session,
                // request and response to Logoff and redirects to Index instead of rendering.
                bool hasData = imp.Begin();

                
               

                if (!hasData)
                {
                    Response.AppendToLog(string.Format("[CyverexError]Index retToLogin == false"));
                    Logoff(Session, Request, Response);
                    return RedirectToAction("Index");
                }


         
            }
            finally
            {
                // End runs on every path, including the redirect and any exception, so
                // impersonation never outlives this action.
                imp.End();
            }
                    




            
            // The view result is executed by MVC after this method returns, which is after End has
            // already run.
            return View();
        }
    }
}
