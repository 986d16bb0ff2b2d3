using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;

namespace Cyverex.ServiceManager.PowerShell.Host
{
    /// <summary>
    /// The host of the service's runspaces: no console. It hands the service container to cmdlets
    /// through PrivateData, writes host output to the log, and refuses every prompt, since nobody
    /// can answer one.
    /// </summary>
    public class ShellHost : PSHost
    {
        private readonly PSObject privateData;
        private readonly ShellHostUserInterface ui;

        public ShellHost(ILog logger, PSObject privateData)
        {
            this.privateData = privateData;
            this.ui = new ShellHostUserInterface(logger);
        }

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;

        public override Guid InstanceId { get; } = Guid.NewGuid();

        public override string Name => nameof(ShellHost);

        public override PSObject PrivateData => this.privateData;

        public override PSHostUserInterface UI => this.ui;

        public override Version Version => new Version(1, 0);

        public override void EnterNestedPrompt() => throw new NotSupportedException();

        public override void ExitNestedPrompt() => throw new NotSupportedException();

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }

        public override void SetShouldExit(int exitCode)
        {
        }
    }

    internal class ShellHostUserInterface : PSHostUserInterface
    {
        private readonly ILog logger;

        internal ShellHostUserInterface(ILog logger)
        {
            this.logger = logger;
        }

        public override PSHostRawUserInterface RawUI => null;

        public override void Write(string value) => this.logger.Info($"PS: {value}");

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => this.Write(value);

        public override void WriteLine(string value) => this.Write(value);

        public override void WriteErrorLine(string value) => this.logger.Error($"PS: {value}");

        public override void WriteDebugLine(string message) => this.logger.Debug($"PS: {message}");

        public override void WriteVerboseLine(string message) => this.logger.Debug($"PS: {message}");

        public override void WriteWarningLine(string message) => this.logger.Warn($"PS: {message}");

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
        }

        public override string ReadLine() => throw new NotSupportedException();

        public override SecureString ReadLineAsSecureString() => throw new NotSupportedException();

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions) =>
            throw new NotSupportedException();

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice) =>
            throw new NotSupportedException();

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName) =>
            throw new CredentialsPromptException(userName, targetName);

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options) =>
            throw new CredentialsPromptException(userName, targetName);
    }
}
