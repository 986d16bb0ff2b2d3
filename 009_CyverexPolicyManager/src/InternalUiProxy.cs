/*
 * Provides the user-interface half of a PowerShell host that runs without a console, so every host
 * request either goes to trace logging or gets an automatic answer. Every Write, WriteLine and
 * stream-specific write method only traces its text, so script output reaches the service log
 * rather than a screen. Credential prompts are answered by asking the owning CPSHost for
 * credentials by target name. Choice prompts return the caller's default. Line reads and field
 * prompts throw NotImplementedException, and RawUI is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;

namespace Cyverex.PolicyManager
{
    public sealed class InternalUiProxy : PSHostUserInterface
    {
        /// <summary>
        /// Owning host that supplies credentials to both PromptForCredential overloads; only the
        /// internal constructor sets it.
        /// </summary>
        private CPSHost _host;

        /// <summary>
        /// Being private, this constructor is only reachable inside the class, so outside code has
        /// to use the overload that takes a host.
        /// </summary>
        private InternalUiProxy()
            : base()
        {
        }

        internal InternalUiProxy(CPSHost host)
            : base()
        {
            _host = host;
        }

        /// <summary>
        /// The call is logged and then the method throws, so a script that reads a line from the
        /// host fails with NotImplementedException.
        /// </summary>
        public override string ReadLine()
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]ReadLine>>");

            throw new NotImplementedException();
        }

        public override SecureString ReadLineAsSecureString()
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]ReadLineAsSecureString>>");

            throw new NotImplementedException();
        }

        public override void Write(string value)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]Write>>{0}", value);
        }

        /// <summary>
        /// The colours are dropped, and the log format matches plain Write, so coloured and
        /// uncoloured output look the same in the trace.
        /// </summary>
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]Write>>{0}", value);
        }

        public override void WriteLine(string value)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]WriteLine>>{0}", value);
        }

        public override void WriteErrorLine(string value)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]WriteErrorLine>>{0}", value);
        }

        public override void WriteDebugLine(string message)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]WriteDebugLine>>{0}", message);
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
            // A null record is logged with an empty status description, so the trace call does not
            // dereference null.
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]WriteProgress>>sourceId:{0},record:{1}", sourceId, record?.StatusDescription ?? "");
        }

        public override void WriteVerboseLine(string message)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]WriteVerboseLine>>{0}", message);
        }

        public override void WriteWarningLine(string message)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]WriteWarningLine>>{0}", message);
        }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            // Only the caption and message are traced; the field descriptions are not logged
            // before the throw.
            PolicyManagerWindowsService.GetLog().Trace("[HostUI][NotImplementedException]Prompt>> caption:{0}, message:{1}", caption ?? String.Empty, message ?? String.Empty);
            throw new NotImplementedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]PromptForCredential>>caption:{0} message:{1} userName:{2} targetName:{3}", caption, message, userName, targetName);
            // Only targetName is passed to the host, so caption, message and userName affect the
            // log and not the credentials returned.
            return _host.GetCredentials(targetName);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            PolicyManagerWindowsService.GetLog().Trace("[HostUI]PromptForCredential2>>caption:{0} message:{1} userName:{2} targetName:{3} allowedCredentialTypes:{4} options:{5}", caption, message, userName, targetName, allowedCredentialTypes, options);
            // The credential types and UI options are only logged; the lookup is the same as in
            // the shorter overload.
            return _host.GetCredentials(targetName);
        }

        /// <summary>
        /// Each offered choice is logged, then defaultChoice is returned unchanged; for example,
        /// defaultChoice 1 selects the second choice without any user input.
        /// </summary>
        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            if (choices != null)
            {
                foreach (ChoiceDescription c in choices)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[HostUI]PromptForChoice>>Label:{0},HelpMessage:{1}", c.Label ?? String.Empty, c.HelpMessage ?? String.Empty);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("[HostUI]PromptForChoice>>caption:{0}\r\nmessage:{1}\r\ndefaultChoice:{2}", caption ?? String.Empty, message ?? String.Empty, defaultChoice.ToString());
            return defaultChoice;
        }

        public override PSHostRawUserInterface RawUI
        {
            get
            {
                PolicyManagerWindowsService.GetLog().Trace("RawUI>>");
                // No raw UI is offered, so anything that asks the host for buffer or window
                // details gets null.
                return null;
            }
        }
    }
}
