/*
 * Serves report downloads and a few helpers for the quick-search controller. DownloadReport runs
 * inside an Impersonate Begin/End pair and asks the communication manager for one report. It
 * unzips the answer when it is flagged as zipped, then returns it either as a file attachment or
 * as inline content. Inline HTML goes through ApplyExecutionHistoryFriendlyGuid, which moves its
 * script bodies into session state for the eh.js action, so the page must be rendered in the same
 * session before eh.js is requested. TrySetBackground and AddWebLoginRecord wrap other service
 * calls and turn their failures into ViewBag values or log entries instead of exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace AAWebUI.Controllers
{
    public partial class QuickSearchController : Controller
    {
        // ReSharper disable once RedundantNameQualifier
        private static string Unzip(byte[] bytes)
        {
            // Decompresses the GZip bytes into a second in-memory stream and then decodes the
            // whole buffer as UTF-8. Bytes that are not valid GZip make the decompressor throw,
            // and DownloadReport's catch logs that.
            using (var msi = new System.IO.MemoryStream(bytes))
            using (var mso = new System.IO.MemoryStream())
            {
                // The inner using closes the decompressor before mso is read, while mso stays open
                // until after ToArray.
                using (var gs = new System.IO.Compression.GZipStream(msi, CompressionMode.Decompress))
                {
                    CopyTo(gs, mso);
                }
                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }

        [HttpGet]
        public ActionResult DownloadReport(DownloadReportParams userInput)
        {
            // End sits in the finally, so it runs after Begin on every path, including the
            // failed-Begin redirect and any exception.
            Impersonate imp = new Impersonate();
            try
            {
                bool succeeded = imp.Begin();
                if (!succeeded)
                {
                    // When Begin fails, the login id is escaped into ViewBag, or an empty string
                    // is used when UInfo or its LoginId is null. The session is then logged off
                    // and the user is sent to Index, and no report is fetched.
                    ViewBag.LoginID = EscapeSingleQuote(imp.UInfo?.LoginId != null ? imp.UInfo.LoginId : string.Empty);
                    Logoff(Session, Request, Response);
                    return RedirectToAction("Index");
                }

                string id = string.Empty;
                if (!string.IsNullOrWhiteSpace(userInput.SelectedIds))
                {
                    // Only the first of the semicolon-separated ids is used, so "a;b;c" gives "a".
                    // A blank SelectedIds leaves id empty, and the empty id is still sent to the
                    // service.
                    id = userInput.SelectedIds.Split(';')[0];
                }

                // These defaults hold when the service call fails or returns nothing usable: a
                // fixed HTML message, no file name and the HTML type.
                string result = string.Format("<html><body><h2>No data to display.</h2></body></html>", Array.Empty<object>());
                string fileName = string.Empty;
                string dataType = "HTML";
                try
                {
                    var ws = CommunicationMgr.GetCommunicationManager(true);
                    // IsOpen is the inverse of AsFile, so the service is told whether the report
                    // will be shown inline or saved as a file.
                    var repAnsw = ws.DownloadReport(new DownloadReportQuery
                    {
                        Id = id,
                        IsRHReport = userInput.IsRHReport,
                        IsOpen = !userInput.AsFile

                    });
                    // An answer is accepted only when it exists, has no error text, and has
                    // content in the right form. Unzipped answers need non-blank Data, and zipped
                    // ones need a Zip array longer than one byte, so IsZipped with a one-byte Zip
                    // falls to the else branch.
                    if (repAnsw != null && ((!string.IsNullOrWhiteSpace(repAnsw.Data)) || repAnsw.IsZipped) && ((repAnsw.Zip != null && repAnsw.Zip.Length > 1) || !repAnsw.IsZipped) && string.IsNullOrWhiteSpace(repAnsw.Error))
                    {
                        fileName = repAnsw.FileName;
                        result = repAnsw.IsZipped ? Unzip(repAnsw.Zip) : repAnsw.Data;
                        // A blank Type is treated as CSV, not as the HTML default.
                        dataType = !string.IsNullOrWhiteSpace(repAnsw.Type) ? repAnsw.Type : "CSV";
                    }
                    else
                    {
                        // A null repAnsw also reaches this branch, so this dereference throws. The
                        // catch below logs that, and result keeps its "No data to
                        // display." default.
                        if (!string.IsNullOrWhiteSpace(repAnsw.Error))
                        {
                            // The service's error text is HTML-encoded before it is placed into the page. The
                            // braces-free format string with an empty argument array returns the
                            // text as is, unless Error itself contains braces, which makes
                            // string.Format throw into the catch.
                            result = string.Format("<html><body><h2>" + HttpUtility.HtmlEncode(repAnsw.Error) + "</h2></body></html>", Array.Empty<object>());
                        }
                        else
                        {
                            result = string.Format("<html><body><h2>No data to display.</h2></body></html>", Array.Empty<object>());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception message goes to the request log and is swallowed, so the user
                    // still receives result as it stood when the exception was thrown.
                    this.Response.AppendToLog(string.Format("[CyverexError]DownloadReport: {0}", ex.Message));
                }

                // Only the exact type "HTML" gets text/html here, and every other type, including
                // ones that are not CSV, is labelled text/csv. Without a file name from the
                // service, the name is Report.html or Report.csv.
                if (userInput.AsFile)
                {
                    byte[] csvFile = Encoding.UTF8.GetBytes(result);
                    return File(csvFile, dataType == "HTML" ? "text/html" : "text/csv", string.IsNullOrWhiteSpace(fileName) ? (dataType == "HTML" ? "Report.html" : "Report.csv") : fileName);
                }

                // The comparisons are case-sensitive, so a type of "csv" falls through to the
                // final HTML return. Only exact "CSV" is sent as plain text without script
                // extraction.
                if (dataType == "HTML")
                    return Content(ApplyExecutionHistoryFriendlyGuid(result), "text/html");
                else if (dataType == "CSV")
                    return Content(result, "text/plain");

                return Content(ApplyExecutionHistoryFriendlyGuid(result), "text/html");
            }
            finally
            {
                imp.End();
            }
        }

#region Web Parts content

        private static readonly string[] ProhibitedUrls =
        {
            "/Login",
            "/SignOut",
            "/Signin",
            "/MicrosoftSignin",
            "/Office365Login",
            "/OktaLogin",
            "/ExternalSignin",
        };


        /// <summary>
        /// One cache shared by all requests in the process; ConcurrentDictionary lets concurrent
        /// requests read and write it without extra locking.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, PwdInfo> PwdCache = new ConcurrentDictionary<string, PwdInfo>();


        /// <summary>
        /// These id lists are kept as strings, unlike the recycle-bin lists below, which hold Guid
        /// values.
        /// </summary>
        private static string[] _ADWebQuery =
        {
            "d12af89f-ec14-4737-a993-57cccd62c316",
            "a80988b3-2b95-43fd-a8f9-155f5b631dd6",
            "e5b2fbe9-d01a-4c29-97fe-466e01fddee8",
            "38dcbfb4-a791-400a-90af-87a2cec2e720",
            "4fbabb4b-f3be-4408-b91f-bca2d55492ad",
            "67f8b1fc-9a71-4982-bfda-ae107096c3f0",
            "c7f3cc93-7d43-4e91-8e11-060b20a907e6",
        };
        private static string[] _ADMyOrgWebQuery =
        {
            "d7107290-0bbc-4700-ab7e-c2af05769422",
            "5f25aada-8db1-4ca4-a60a-b80ef2409dd4",
            "8ad4e508-8adc-4ef2-8c0d-754fa2cad602",
            "42e65251-0d64-4b7f-880a-cb9944afd098",
            "529c04a4-eac9-4d90-88f4-62ff8c4d283f",
            "117cd6f9-300a-4378-8ded-e1c2ec0583a9"
        };

        private static string[] _Office365WebQuery =
        {
            "8e7867a1-bb75-4d7f-ba7d-83f473a3d6b1",
            "00b73b4c-c6e1-4e9c-bd16-d2fa5b9f40ce",
            "211501d5-e482-4107-b378-da69860bcdfb",
            "6b9df048-48d8-4b58-9e79-2a4733f3a34d",
            "93f73356-3ee7-4d17-944d-0da984e7b2d7",
            "a0ddd49a-118e-4d76-9fae-9b1ae578c6e3",
            "d011b04b-d60b-4cc5-b58f-32be657fc67b",
            "c9e6860d-ce11-4feb-94a6-f9ab3f4ac4fa",
            "ba9002b3-5126-48ed-81cb-de54fc97b85a",
            "c0bb82a2-c44e-4a71-b4f6-b564f8a45c02",
            "da7cea67-c0ed-4c0f-9746-b53eaca10e14",
            "056903de-dc57-4b67-8218-658eba37533c",
        };

        private static string[] _SkypeQuery =
        {
            "9cbd079b-4a88-4dce-ba86-e31983dfd235",
            "2b89fe4a-6ca9-4661-9f88-aac61c80172d",
        };

        private static Guid[] AdRecycleBinWebQueries = new[]
        {
            SharedGuids.WebQueryAdRecycleBinUsersRuleId,
        };

        private static Guid[] Office365RecycleBinWebQueries = new[]
        {
            SharedGuids.WebQueryOffice365RecycleBinUsersRuleId,
            SharedGuids.WebQueryOffice365RecycleBinGroupsRuleId
        };

        /// <summary>
        /// Holds the ids of the two lists above together, in the same order.
        /// </summary>
        private static Guid[] AllRecycleBinWebQueries = new[]
        {
            SharedGuids.WebQueryAdRecycleBinUsersRuleId,
            SharedGuids.WebQueryOffice365RecycleBinUsersRuleId,
            SharedGuids.WebQueryOffice365RecycleBinGroupsRuleId
        };

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, and the value is computed once when
        /// the class is first used.
        /// </summary>
        private static readonly string ModuleVersion = typeof(QuickSearchController).Assembly.ManifestModule.ModuleVersionId.ToString("N");

        private static Guid AllMarker = Guid.Empty;

#endregion

        /// <summary>
        /// Shared by every user and returned unchanged by ch.js.
        /// </summary>
        private static string _changeHistoryScript = "";
        private static string _executionHistoryScript = "";
        /// <summary>
        /// ApplyExecutionHistoryFriendlyGuid stores the extracted scripts under this key, and each
        /// HTML render overwrites the previous value for that session.
        /// </summary>
        private const string ExecutionHistoryScriptSessionKey = "QuickSearch.ExecutionHistoryScript";

        [ActionName("ch.js")]
        [AllowAnonymous]
        public ActionResult ChangeHistoryScript()
        {
            return JavaScript(_changeHistoryScript);
        }

        [ActionName("eh.js")]
        [AllowAnonymous]
        public ActionResult ExecutionHistoryScript()
        {
            // Returns the scripts stored by the last HTML report render in this session. With no
            // session or no stored value, an empty script is returned.
            var script = Session?[ExecutionHistoryScriptSessionKey] as string;
            return JavaScript(script ?? string.Empty);
        }

        private string ApplyExecutionHistoryFriendlyGuid(string html)
        {
            // Singleline lets a script body span lines, and the lazy .*? stops at the first
            // closing tag. All script bodies are stored together, the first script block becomes
            // the eh.js reference and the others are removed.
            var re = @"<script[^>]*>(.*?)</script>";
            var regex = new Regex(re, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
            var match = regex.Match(html);
            if (match.Success)
            {
                if (Session != null)
                {
                    // Two blocks with bodies "a()" and "b()" are stored as "a()\nb()". Without a
                    // session nothing is stored, yet the blocks are still replaced below.
                    Session[ExecutionHistoryScriptSessionKey] = string.Join("\n", regex.Matches(html).Cast<Match>().Select(m => m.Groups[1].Value));
                }
                var index = 0;
                // index counts matches inside the evaluator. A block such as <script
                // src="x.js"></script> also matches with an empty body, so its src is dropped and
                // it adds an empty line to the stored text.
                return regex.Replace(html, m => index++ == 0 ? "<script src=\"" + Url.Action("eh.js") + "\"></script>" : string.Empty);
            }

            return html;
        }

        /// <summary>
        /// Set background image
        /// </summary>
        /// <returns>true if there was error, otherwise false</returns>
        private bool TrySetBackground(out PolicyWebUiSettings ws)
        {
            var serverError = false;
            ws = null;
            try
            {
                // When GetWebSettings returns null, no ViewBag values are set and the method
                // returns false with ws null, so callers must check ws as well as the result.
                var wsAdmin = CommunicationMgr.GetCommunicationManager(true);
                ws = wsAdmin.GetWebSettings();
                if (ws != null)
                {
                    FillBackgroundImage(ws);
                    ViewBag.EnableDoubleClick = ws.EnableDoubleClick;
                    ViewBag.HideSSLinksOnLogonPage = ws.HideSSLinksOnLogonPage;
                    ViewBag.HideKeepMeSignedInOnLogonPage = ws.HideKeepMeSignedInOnLogonPage;
                    FillLogo(ws);
                }
            }
            catch (Exception ex)
            {
                // ws keeps whatever it held when the exception was thrown: null if GetWebSettings
                // threw, or the settings object if FillBackgroundImage or FillLogo threw.
                serverError = true;
                System.Diagnostics.Trace.WriteLine(ex.Message);
                this.Response.AppendToLog(string.Format("[CyverexError]Login1: {0}", ex.Message));
                ViewBag.SSEnabled = false;
                ViewBag.ServerError = true;
                var msg = ex.Message;
                // Messages containing "net.tcp:" are replaced by Strings.ConnectionError, and any
                // other message is shown as it is.
                if (!string.IsNullOrWhiteSpace(msg) && msg.Contains("net.tcp:"))
                {
                    ViewBag.ErrorMessage = Strings.ConnectionError;
                }
                else
                {
                    ViewBag.ErrorMessage = msg;
                }
            }
            return serverError;
        }

        /// <summary>
        /// Add web login audit record
        /// </summary>
        private void AddWebLoginRecord()
        {
            // The record is added only when Begin succeeds, and a false result is silent.
            // Exceptions from Begin and from the service call are caught and logged under separate
            // tags.
            Impersonate imp = new Impersonate();
            try
            {
                bool succeeded = imp.Begin();
                if (succeeded)
                {
                    try
                    {
                        var wsAdmin = CommunicationMgr.GetCommunicationManager(true);
                        wsAdmin.AddWebLoginRecord();
                    }
                    catch (Exception ex)
                    {
                        this.Response.AppendToLog(string.Format("[CyverexError]Login-AddWebLoginRecord: {0}", ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                this.Response.AppendToLog(string.Format("[CyverexError]Login-Impersonate.LogonUser: {0}", ex.Message));
            }
            finally
            {
                // End runs even when Begin threw or returned false.
                imp.End();
            }
        }
    }
}
