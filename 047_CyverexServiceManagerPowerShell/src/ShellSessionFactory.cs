/*
 * Builds ShellSession objects over three kinds of runspace: a local one with a default initial
 * session state and optional function scripts, a WSMan connection to a named computer, and a cloud
 * endpoint given by URI and configuration name. Each create call fetches settings anew and
 * converts the second-based values to TimeSpans. It then builds a fresh host whose private data
 * carries the service provider, opens the runspace synchronously and wraps it. The constructor
 * initializes the static PSGraphPropertyAdapter, which local runspaces register as the adapter for
 * PSGraphObject.
 */
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.PowerShell.Host;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.PowerShell
{
    public class ShellSessionFactory : IShellSessionFactory
    {
        private readonly ILog logger;
        private readonly IPowerShellSettingsService settingsService;
        private readonly IPerfCounterService perfCounterService;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// The standard PowerShell shell URI, used only for computer connections; cloud connections
        /// pass the configuration name as ShellUri instead.
        /// </summary>
        private const string shellUri = "http://schemas.microsoft.com/powershell/Microsoft.PowerShell";

        public ShellSessionFactory(
            ILog logger,
            IPowerShellSettingsService settingsService,
            IPerfCounterService perfCounterService,
            IRequestService requestService,
            ISchema schema,
            IServiceProvider serviceProvider)
        {
            this.logger = logger;
            this.serviceProvider = serviceProvider;
            this.settingsService = settingsService;
            this.perfCounterService = perfCounterService;

            // This is a static initializer, so each new factory reinitializes the shared adapter
            // with its own request service, schema and logger.
            PSGraphPropertyAdapter.Initialize(requestService, schema, logger);
        }

        /// <summary>
        /// A new host is built for every runspace. Private data is wrapped in a PSObject, the form
        /// PSHost.PrivateData exposes.
        /// </summary>
        private ShellHost CreateHost()
        {
            var privateData = new HostPrivateData
            {
                ServiceProvider = this.serviceProvider
            };

            var psPrivateData = new PSObject(privateData);
            return new ShellHost(this.logger, psPrivateData);
        }

        /// <inheritdoc/>
        public async Task<IShellSession> CreateAsync(IEnumerable<ShellScript> initialScripts = null)
        {
            var settings = await this.GetSettingsAsync();

            var session = this.CreateSessionState();
            if(initialScripts != null)
            {
                // Each script becomes a function named by its Id with Text as its body, so callers
                // can invoke it by name once the runspace is open.
                session.Commands.Add(initialScripts.Select(item => new SessionStateFunctionEntry(item.Id, item.Text)));
            }

            var runspace = RunspaceFactory.CreateRunspace(this.CreateHost(), session);
            runspace.ThreadOptions = PSThreadOptions.Default;
            // Open blocks until the runspace is ready, so the returned session is already usable.
            runspace.Open();

            return await Task.FromResult(new ShellSession(runspace, settings, this.logger, this.perfCounterService));
        }

        /// <inheritdoc/>
        public async Task<IShellSession> CreateAsync(string computer, System.Net.NetworkCredential credential = null)
        {
            // Scheme follows UseSSL, the integer Authentication setting is cast to
            // AuthenticationMechanism, and timeouts are converted to int milliseconds: an
            // OpenTimeout of 180 seconds becomes 180000.
            var settings = await this.GetSettingsAsync();
            var psCredential = credential != null ? new PSCredential(credential.UserName, credential.SecurePassword) : null;

            // https://github.com/PowerShell/PowerShell/blob/1f91de0d8827b2932fc7039b532e5061e27a5520/src/System.Management.Automation/engine/remoting/common/RunspaceConnectionInfo.cs#L20-L23
            var connectionInfo = new WSManConnectionInfo(
                scheme: settings.UseSSL ? "https" : "http",
                computerName: computer,
                port: settings.Port,
                appName: "/wsman",
                shellUri: shellUri,
                credential: psCredential)
            {
                SkipRevocationCheck = settings.SkipRevocationCheck,
                SkipCACheck = settings.SkipCACheck,
                SkipCNCheck = settings.SkipCNCheck,
                IncludePortInSPN = settings.IncludePortInSPN,

                AuthenticationMechanism = (AuthenticationMechanism)settings.Authentication,
                MaxConnectionRetryCount = settings.MaxConnectionRetryCount,
                OpenTimeout = (int)settings.ConnectTimeout.TotalMilliseconds,
                IdleTimeout = (int)settings.IdleTimeout.TotalMilliseconds,
                OperationTimeout = (int)settings.OperationTimeout.TotalMilliseconds
            };

            var runspace = RunspaceFactory.CreateRunspace(this.CreateHost(), connectionInfo);
            runspace.ThreadOptions = PSThreadOptions.Default;
            runspace.Open();

            return await Task.FromResult(new ShellSession(runspace, settings, this.logger, this.perfCounterService));
        }

        /// <inheritdoc/>
        public async Task<IShellSession> CreateCloudAsync(Uri uri, string configurationName, System.Net.NetworkCredential credential)
        {
            var settings = await this.GetSettingsAsync();

            // The credential is dereferenced, so it must not be null. Basic authentication is
            // fixed here, and only the Cloud timeout and retry settings apply.
            var wsConnectionInfo = new WSManConnectionInfo
            {
                ConnectionUri = uri,
                ShellUri = configurationName,
                Credential = new PSCredential(credential.UserName, credential.SecurePassword),
                AuthenticationMechanism = AuthenticationMechanism.Basic,
                EnableNetworkAccess = true,

                MaxConnectionRetryCount = settings.CloudMaxConnectionRetryCount,
                OpenTimeout = (int)settings.CloudConnectTimeout.TotalMilliseconds,
                IdleTimeout = (int)settings.CloudIdleTimeout.TotalMilliseconds,
                OperationTimeout = (int)settings.CloudOperationTimeout.TotalMilliseconds
            };

            var runspace = RunspaceFactory.CreateRunspace(this.CreateHost(), wsConnectionInfo);
            runspace.ThreadOptions = PSThreadOptions.Default;
            runspace.Open();

            return await Task.FromResult(new ShellSession(runspace, settings, this.logger, this.perfCounterService));
        }

        private async Task<PowerShellSettings> GetSettingsAsync()
        {
            // All timeout fields in the stored settings are seconds. A missing port becomes 0, and
            // a missing useTrustedHosts becomes true.
            var s = await this.settingsService.GetSettingAsync();

            var settings = new PowerShellSettings
            {
                // onPremSettings
                ConnectTimeout = TimeSpan.FromSeconds(s.onPremSettings.openTimeout),
                IdleTimeout = TimeSpan.FromSeconds(s.onPremSettings.idleTimeout),
                OperationTimeout = TimeSpan.FromSeconds(s.onPremSettings.operationTimeout),
                MaxConnectionRetryCount = s.onPremSettings.maxConnectionRetryCount,
                Authentication = (int)s.onPremSettings.authentication,
                Port = s.onPremSettings.port.GetValueOrDefault(),
                UseSSL = s.onPremSettings.useSSL,
                SkipCACheck = s.onPremSettings.skipCACheck,
                SkipCNCheck = s.onPremSettings.skipCNCheck,
                SkipRevocationCheck = s.onPremSettings.skipRevocationCheck,
                IncludePortInSPN = s.onPremSettings.includePortInSPN,
                UseTrustedHosts = s.onPremSettings.useTrustedHosts.GetValueOrDefault(true),

                // cloudSettings
                CloudConnectTimeout = TimeSpan.FromSeconds(s.cloudSettings.openTimeoutCloud),
                CloudOperationTimeout = TimeSpan.FromSeconds(s.cloudSettings.operationTimeoutCloud),
                CloudIdleTimeout = TimeSpan.FromSeconds(s.cloudSettings.idleTimeoutCloud),
                CloudMaxConnectionRetryCount = s.cloudSettings.maxConnectionRetryCountCloud
            };

            return settings;
        }

        private InitialSessionState CreateSessionState()
        {
            var state = InitialSessionState.CreateDefault();
            // Bypass lets unsigned scripts, including the initial functions, run without prompting
            // or policy checks.
            state.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;

            // Registers PSGraphPropertyAdapter as the type adapter for PSGraphObject, so
            // PowerShell reads its properties through the adapter. The false argument adds the
            // entry rather than removing it.
            var pSGraphObject = new SessionStateTypeEntry(
                typeData: new TypeData(typeof(PSGraphObject))
                {
                    TypeAdapter = typeof(PSGraphPropertyAdapter)
                }, false);

            state.Types.Add(pSGraphObject);

            return state;
        }
    }
}
