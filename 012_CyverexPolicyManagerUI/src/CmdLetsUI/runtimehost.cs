/*
 * A minimal PowerShell host and a helper that loads extension scripts into a PowerShell instance.
 * The host stores exit requests in a shared PSRunContext, which the caller reads back. InitScripts
 * runs every non-blank script of each extension. Before running, it rewrites the first
 * OpenConnection and CloseConnection function definitions it finds so their names carry the
 * extension id. It then returns the rewritten names keyed by extension id, so the caller can call
 * each extension's own functions in one runspace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Shared with CPSHost: SetShouldExit writes here, and the owner reads ShouldExit and ExitCode
    /// after running.
    /// </summary>
    class PSRunContext
    {
        public bool ShouldExit { get; set; }
        public int ExitCode { get; set; }
    }

    class CPSHost : PSHost
    {
        private PSRunContext program;
        /// <summary>
        /// Both cultures are captured from the thread that constructs the host and are reported
        /// unchanged afterwards.
        /// </summary>
        private CultureInfo originalCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
        private CultureInfo originalUICultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
        /// <summary>
        /// Static, so every CPSHost in the process reports the same InstanceId.
        /// </summary>
        private static Guid instanceId = Guid.NewGuid();

        public CPSHost(PSRunContext program)
        {
            this.program = program;
        }

        public override System.Globalization.CultureInfo CurrentCulture
        {
            get { return this.originalCultureInfo; }
        }

        public override System.Globalization.CultureInfo CurrentUICulture
        {
            get { return this.originalUICultureInfo; }
        }

        public override void EnterNestedPrompt()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void ExitNestedPrompt()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override Guid InstanceId
        {
            get { return instanceId; }
        }

        public override string Name
        {
            get { return "CPSHost"; }
        }

        public override void NotifyBeginApplication()
        {
            return;
        }

        public override void NotifyEndApplication()
        {
            return;
        }

        /// <summary>
        /// Only records the request and the code in the PSRunContext; ending the run is left to
        /// whoever reads it.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
            this.program.ShouldExit = true;
            this.program.ExitCode = exitCode;
        }

        public override System.Management.Automation.Host.PSHostUserInterface UI
        {
            get { return null; }
        }

        public override Version Version
        {
            get { return new Version(1, 0, 0, 0); }
        }

        /// <summary>
        /// Removes only the seven listed characters; for example "My.Ext-1" becomes "MyExt1", while
        /// other characters such as spaces stay.
        /// </summary>
        public static string VarNameFromExt(string extId)
        {
            return extId.Replace(".", "")
                .Replace("$", "")
                .Replace("-", "")
                .Replace("=", "")
                .Replace("!", "")
                .Replace("~", "")
                .Replace("@","");
        }

        /// <summary>
        /// The renamed OpenConnection and CloseConnection names for one extension; either may be
        /// empty if that function was not found.
        /// </summary>
        internal class FixedFuncNames
        {
            public string OpenConnection { get; set; }
            public string CloseConnection { get; set; }
        }

        public static void InitScripts(PowerShell psHost, System.Collections.Generic.IEnumerable<Cyverex.PolicyManager.Common.PmExtension> pmExt, out Dictionary<string, FixedFuncNames> closeopenFunctions)
        {
            closeopenFunctions = new Dictionary<string, FixedFuncNames>();
            foreach (Cyverex.PolicyManager.Common.PmExtension ext in pmExt)
            {
                if (ext.Scripts != null && ext.Scripts.Count > 0)
                {
                    string openConnectionName = string.Empty;
                    string closeConnectionName = string.Empty;
                    // The output dictionary is keyed by the raw extension id. Dictionary.Add is
                    // outside the try, so two extensions with the same Id that both yield names
                    // make it throw ArgumentException.
                    string openCloseKey = ext.Id;
                    
                    foreach (Cyverex.PolicyManager.Common.PoShScript script in ext.Scripts)
                    {
                        // Only dots are removed here, unlike VarNameFromExt. For example,
                        // "Corp.Ad" with "OpenConnection" gives "CorpAdOpenConnection".
                        string extIDFixed = ext.Id.Replace(".", "");
                        string scriptText = script.ScriptText;
                        if (!string.IsNullOrWhiteSpace(scriptText))
                        {
                            try
                            {
                                // Once a name has been found in one script, later scripts of the
                                // same extension are not rewritten, so any later definition keeps
                                // the original name. Within the matching script, every occurrence
                                // is renamed.
                                if (string.IsNullOrWhiteSpace(openConnectionName))
                                {
                                    // Matches "function", optional whitespace, the exact
                                    // case-sensitive name, optional whitespace and "{". For
                                    // example, "function OpenConnection {" becomes "function
                                    // CorpAdOpenConnection {".
                                    scriptText = System.Text.RegularExpressions.Regex.Replace(scriptText, @"((function)\s*(?<funct>OpenConnection)(?<tail>\s*{))", new MatchEvaluator((match) =>
                                    {
                                        string funcName = match.Groups["funct"].Value;
                                        string tail = match.Groups["tail"].Value;
                                        openConnectionName = extIDFixed + funcName;
                                        return string.Format("function {0}{1}", openConnectionName, tail);
                                    }));
                                }
                                if (string.IsNullOrWhiteSpace(closeConnectionName))
                                {
                                    scriptText = System.Text.RegularExpressions.Regex.Replace(scriptText, @"((function)\s*(?<funct>CloseConnection)(?<tail>\s*{))", new MatchEvaluator((match) =>
                                    {
                                        string funcName = match.Groups["funct"].Value;
                                        string tail = match.Groups["tail"].Value;
                                        closeConnectionName = extIDFixed + funcName;
                                        return string.Format("function {0}{1}", closeConnectionName, tail);
                                    }));
                                }

                                // Clearing before and after keeps each script running alone, with
                                // nothing left queued for the next Invoke on this shared instance.
                                psHost.Commands.Clear();
                                psHost.AddScript(scriptText);
                                System.Collections.ObjectModel.Collection<PSObject> result = psHost.Invoke();
                                psHost.Commands.Clear();
                                if (result != null)
                                {
                                    int count = result.Count;
                                }

                                // All error records are joined into one exception message, so the
                                // catch below logs them together.
                                var errStream = psHost.Streams.Error;
                                if (errStream != null && errStream.Count > 0)
                                {
                                    StringBuilder errBld = new StringBuilder();
                                    foreach (var error in errStream)
                                    {
                                        errBld.AppendLine(error.ToString());
                                    }
                                    var ex = new Exception(errBld.ToString());
                                    throw ex;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing script is logged and the loop moves on. A name
                                // captured by the rename before the failure is still recorded for
                                // the extension.
                                PM.GetLog().Error(ex, $"InitScripts>>");
                            }
                        }
                    }
                    // Extensions where neither function was found get no entry, so callers must
                    // expect a missing key.
                    if (!string.IsNullOrWhiteSpace(openConnectionName) || !string.IsNullOrWhiteSpace(closeConnectionName))
                    {
                        closeopenFunctions.Add(openCloseKey, new FixedFuncNames() { OpenConnection = openConnectionName, CloseConnection = closeConnectionName });
                    }
                }
            }
        }
    }
}
