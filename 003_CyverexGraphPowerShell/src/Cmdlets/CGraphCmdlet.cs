using System;
using System.Linq;
using System.Management.Automation;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.Common.Diagnostics;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
    [CmdletBinding(DefaultParameterSetName = "Common")]
    public abstract class CGraphCmdlet : PSCmdlet
    {

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string LogDirectory { get; set; }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public LogLevel LogLevel { get; set; }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string RequestId { get; set; }

        protected CGraphCmdlet()
        {
            // Make sure we initialize logging even prior to Begin Processing is called.
            LogSystem.Initialize();
        }

        protected override void BeginProcessing()
        {
            LogSystem.InitializeCmdletLog(LogLevel, LogDirectory);
        }

        protected void WriteErrorLines(params string[] messages)
        {
            ConsoleColor bc = GetBackgroundColor();
            foreach (var item in messages)
            {
                Host.UI.WriteLine(ConsoleColor.Red, bc, item);
            }
        }

        protected void WriteColorLine(ConsoleColor foregroundColor, string message)
        {
            ConsoleColor backgroundColor = GetBackgroundColor();
            Host.UI.WriteLine(foregroundColor, backgroundColor, message);
        }

        protected void WriteUnrolledException(Exception exception, ErrorCategory errorCategory, object targetObject = null)
        {
            var cmdLet = GetCmdletName();

            Exception ex = exception.InnerException;
            while (ex != null)
            {
                WriteError(new ErrorRecord(ex, cmdLet, errorCategory, targetObject));
                ex = ex.InnerException;
            }
        }

        protected string GetCmdletName()
        {
            var type = this.GetType();

            var cmdletAttribute = type.GetCustomAttributes(typeof(CmdletAttribute), true).FirstOrDefault() as CmdletAttribute;

            if (cmdletAttribute != null)
            {
                return cmdletAttribute.VerbName + '-' + cmdletAttribute.NounName;
            }

            return null;
        }

        protected object EvaluateVariable(string varName)
        {
            return GetVariableValue(varName);
        }

        private ConsoleColor GetBackgroundColor()
        {
            if ((Host?.UI?.RawUI) == null) return ConsoleColor.Black;
            try
            {
                return Host.UI.RawUI.BackgroundColor;
            }
            catch (Exception)
            {
                return ConsoleColor.Black;
            }
        }
    }
}
