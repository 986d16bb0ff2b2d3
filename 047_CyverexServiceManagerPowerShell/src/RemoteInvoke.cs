/*
 * Opens a PowerShell remoting session to one host through a local shell, then runs scripts and
 * copies files over it. The constructor tries up to three ways to open the session: the given
 * credential as is, again after adding the host to the WSMan TrustedHosts list when settings
 * allow, and last with the user name prefixed by ".\" for a local account. A
 * NamedNotResolvedShellException ends the attempts at once. Each later call fills a parameter
 * dictionary and hands a cmdlet name to the local session, passing the stored remote session
 * object and credential, and Dispose removes the remote session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using Microsoft.Win32;
namespace Cyverex.ServiceManager.PowerShell
{
    /// <summary>
    ///     Invoke Powershell commands on a remote host.
    /// </summary>
    public class RemoteInvoke : IRemoteInvoke
    {
        private readonly ILog logger;
        private readonly IShellSession localSession;
        /// <summary>
        /// Static so that every instance in the process shares it: one instance's read, merge and
        /// write of the machine-wide TrustedHosts value finishes before another's begins, and a
        /// host added in between is not lost.
        /// </summary>
        private static readonly object trustedHostsLock = new object();
        /// <summary>
        /// Set only at the end of a successful constructor; a failed constructor throws, so the
        /// methods below dereference it with ! without a null check.
        /// </summary>
        private readonly IRemoteSession? remoteSession;
        /// <summary>
        /// Null when no credential was given; replaced by the ".\"-prefixed form when that fallback
        /// opens the session, so GetSessionInfo queries with the credential that actually worked.
        /// </summary>
        private readonly PSCredential? psCredential;
        private readonly IPerfCounterService perfCounterService;

        /// <summary>
        ///     Creates an instance of <see cref="RemoteInvoke" />.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="perfCounterService">Perf service</param>
        /// <param name="localSession">Local session to be used to create a remote session.</param>
        /// <param name="computer">Computer where to open a remote session. Can be IP address.</param>
        /// <param name="settings">Powershell usage settings.</param>
        /// <param name="networkCredential">Credential to use to open a remote session.</param>
        /// <param name="sessionNamePrefix">Specify to name the session, if supported.</param>
        public RemoteInvoke(
            ILog logger,
            IShellSession localSession,
            IPerfCounterService perfCounterService,
            string computer,
            PowerShellSettings settings,
            NetworkCredential? networkCredential = null,
            string? sessionNamePrefix = null)
        {
            this.logger = logger;
            this.localSession = localSession;
            this.perfCounterService = perfCounterService;

            Host = computer;

            // Without a NetworkCredential, psCredential stays null and no Credential parameter is
            // passed to New-PSSession.
            if (networkCredential is not null)
            {
                psCredential = new PSCredential(networkCredential.UserName, networkCredential.SecurePassword);
            }

            // Holds the most recent open failure so that, if every attempt fails, the constructor
            // rethrows it.
            ShellOpenException? lastException = null;
            IShellObject? session = null;

            try
            {
                session = CreateRemoteSession(settings, psCredential, sessionNamePrefix);
            }
            catch (ShellOpenException ex)
            {
                logger.Warn($"Failed to open remote session. Code: {ex.NativeErrorCode} Reason: {ex.Reason}", ex);

                // A name that does not resolve fails the same way on every retry, so it is
                // rethrown at once instead of trying TrustedHosts or another credential.
                if (ex is NamedNotResolvedShellException)
                    throw;

                lastException = ex;
            }

            // AddComputerToTrustedHosts returns false when nothing was written (wildcard present,
            // host already listed, or an error); the list is then unchanged, so the retry is
            // skipped.
            if (session is null && settings.UseTrustedHosts)
            {
                if (AddComputerToTrustedHosts())
                {
                    try
                    {
                        session = CreateRemoteSession(settings, psCredential, sessionNamePrefix);
                    }
                    catch (ShellOpenException ex)
                    {
                        logger.Warn($"Failed to open remote session [trusted]. Retry: {1} Code: {ex.NativeErrorCode} Reason: {ex.Reason}", ex);

                        if (ex is NamedNotResolvedShellException)
                            throw;

                        lastException = ex;
                    }
                }
            }

            if (session is null)
            {
                // The local-account fallback applies only to a bare user name. A domain form
                // ("corp\admin"), a UPN form ("admin@corp"), or no credential rethrows the last
                // error; "admin" is retried as ".\admin".
                if (networkCredential is null ||
                    networkCredential.UserName is null ||
                    networkCredential.UserName.Contains('\\') ||
                    networkCredential.UserName.Contains('@'))
                {
                    throw lastException!;
                }

                try
                {
                    psCredential = new PSCredential(@".\" + networkCredential.UserName, networkCredential.SecurePassword);
                    session = CreateRemoteSession(settings, psCredential, sessionNamePrefix);
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to open remote session [creds].", ex);
                }
            }

            if (session is null)
                throw lastException!;

            // BaseObject of this wrapper is what later cmdlets receive as their session parameter.
            remoteSession = new RemoteSession(logger, localSession, session);

            logger.Info("Remote session to '" + computer + "' is created");
        }

        public string Host { get; }

        /// <summary>
        /// Finds this session among the WSMan shells on the host by enumerating Get-WSManInstance
        /// with ResourceURI Shell and matching each entry's ShellId to the PSSession InstanceId.
        /// Returns null when the base object is not a PSSession, no shell matches, or any step
        /// throws; the exception is logged.
        /// </summary>
        public RemoteSessionInfo? GetSessionInfo()
        {
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    { "ComputerName", Host },
                    { "ResourceURI", "Shell" },
                    { "Enumerate", null! }
                };

                if (psCredential is not null)
                {
                    parameters["Credential"] = psCredential;
                }

                var sessions = localSession.InvokePipeCommand("Get-WSManInstance", parameters)!;

                string? instanceId = (remoteSession!.BaseObject as PSSession)?.InstanceId.ToString();

                if (!string.IsNullOrEmpty(instanceId) && Guid.TryParse(instanceId, out Guid parsedShellId))
                {
                    var session = sessions.FirstOrDefault(e => Guid.TryParse(e.GetValue<string>("ShellId"), out var shellId) && shellId == parsedShellId);

                    if (session != null)
                    {
                        var remoteSessionInfo = new RemoteSessionInfo()
                        {
                            ShellId = parsedShellId,
                            Name = session.GetValue<string>("Name"),
                            Owner = session.GetValue<string>("Owner"),
                        };

                        if (IPAddress.TryParse(session.GetValue<string>("ClientIP"), out var clientIP))
                        {
                            // IPAddress.ToString appends "%scope" for a nonzero ScopeId; zeroing
                            // it for these IPv6 kinds makes "fe80::1%12" print as "fe80::1".
                            if (clientIP.IsIPv6Teredo || clientIP.IsIPv6LinkLocal || clientIP.IsIPv6Multicast || clientIP.IsIPv6SiteLocal)
                            {
                                clientIP.ScopeId = 0;
                            }

                            remoteSessionInfo.ClientIP = clientIP.ToString();
                        }

                        var str = session.GetValue<string>("ShellRunTime");

                        if (!string.IsNullOrEmpty(str))
                        {
                            // WSMan reports these durations as xs:duration text such as "PT1H5M",
                            // which XmlConvert.ToTimeSpan turns into 01:05:00; an empty value
                            // leaves the property unset.
                            remoteSessionInfo.ShellRunTime = System.Xml.XmlConvert.ToTimeSpan(str);
                        }

                        str = session.GetValue<string>("ShellInactivity");

                        if (!string.IsNullOrEmpty(str))
                        {
                            remoteSessionInfo.ShellInactivity = System.Xml.XmlConvert.ToTimeSpan(str);
                        }

                        return remoteSessionInfo;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to retrieve wsman session info. Host: " + Host, ex);
            }

            return null;
        }

        /// <inheritdoc />
        public IEnumerable<IShellObject> Execute(string scriptBlock)
        {
            // Throwing form of TryExecute with no arguments: a returned error becomes an exception
            // instead of part of the result.
            var result = TryExecute(scriptBlock);
            if (result.Error is not null)
            {
                throw result.Error;
            }

            return result.Objects;
        }

        /// <inheritdoc />
        public ShellResult TryExecute(string scriptBlock, params object[] arguments)
        {
            // Records one outbound WinRM operation per call under "{Host}/WinRM"; the using
            // declaration closes the counter when the method returns.
            using var perf = perfCounterService.Create(Schema.Contracts.Models.Statistics.performanceCounterClassification.outbound, counterTargetSystemType.winRM, $"{Host}/WinRM", string.Empty, requestType.operation, Schema.Contracts.severity.informational);

            Dictionary<string, object> parameters = new Dictionary<string, object>();

            parameters.Add("Session", remoteSession!.BaseObject);
            parameters.Add("ScriptBlock", scriptBlock);

            // ArgumentList is added only when arguments exist; TryExecute("param($a) $a", 5) binds
            // 5 to $a in the remote script.
            if (arguments.Any())
            {
                parameters["ArgumentList"] = arguments;
            }

            var result = localSession.TryInvokePipeCommand("Invoke-Command", parameters);

            // The processed-item count is the number of returned objects; a null or empty result
            // adds nothing.
            if (result?.Objects?.Any() == true)
                perf?.AddProcessedItems(result.Objects.Count());
            
            return result!;
        }

        /// <inheritdoc />
        public IEnumerable<IShellObject> CopyTo(string source, string target)
        {
            // "ToSession" names the Copy-Item parameter that takes the session, so source is a
            // local path and target a remote one; CopyFrom uses "FromSession" for the reverse.
            return CopyItem(source, target, "ToSession");
        }

        /// <inheritdoc />
        public IEnumerable<IShellObject> CopyFrom(string source, string target)
        {
            return CopyItem(source, target, "FromSession");
        }

        /// <summary>
        /// Makes two cmdlet calls: New-PSSessionOption builds an option object from the settings,
        /// then New-PSSession receives it with host, authentication, SSL, credential, port and
        /// name. Returns null when New-PSSession yields nothing; the constructor expects open
        /// failures to arrive as ShellOpenException.
        /// </summary>
        private IShellObject? CreateRemoteSession(PowerShellSettings settings, PSCredential? credential, string? sessionNamePrefix = null)
        {
            logger.Warn("Connecting to host " + Host + ".");

            Dictionary<string, object> options = new Dictionary<string, object>
            {
                { "OpenTimeout", settings.ConnectTimeout.TotalMilliseconds },
                { "IdleTimeout", settings.IdleTimeout.TotalMilliseconds },
                { "OperationTimeout", settings.OperationTimeout.TotalMilliseconds },
                { "MaxConnectionRetryCount", settings.MaxConnectionRetryCount },
                { "SkipCACheck", settings.SkipCACheck },
                { "SkipCNCheck", settings.SkipCNCheck },
                { "SkipRevocationCheck", settings.SkipRevocationCheck },
                { "IncludePortInSPN", settings.IncludePortInSPN },
            };

            logger.Info(@"PSSession Options: " + string.Join(", ", options.ToList().Select(e => e.ToString())));

            var psSessionOption = localSession.InvokePipeCommand("New-PSSessionOption", options)?.FirstOrDefault();

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("ComputerName", Host);
            parameters.Add("SessionOption", psSessionOption!.BaseObject);
            // The settings value is cast by number to AuthenticationMechanism, so its values must
            // line up with that enum.
            parameters.Add("Authentication", (AuthenticationMechanism)settings.Authentication);
            parameters.Add("UseSSL", settings.UseSSL);

            if (credential is not null)
            {
                parameters["Credential"] = credential;
            }

            // Port 0 means no Port parameter, leaving New-PSSession to choose its default port
            // from UseSSL.
            if (settings.Port != 0)
            {
                parameters["Port"] = settings.Port;
            }

            if (!string.IsNullOrEmpty(sessionNamePrefix))
            {
                // Prefix, round-trip UTC timestamp and a 32-digit GUID without dashes, so names
                // stay unique even for sessions opened in the same instant.
                parameters["Name"] = $"{sessionNamePrefix}_{DateTime.UtcNow:o}_{Guid.NewGuid():n}";
            }

            logger.Info(@"PSSession params: " + string.Join(", ", parameters.ToList().Select(e => e.ToString())));

            return localSession.InvokePipeCommand("New-PSSession", parameters)?.FirstOrDefault();
        }

        /// <summary>
        /// Returns true only when the host was actually written into TrustedHosts, the signal the
        /// constructor uses to retry; every other outcome, including exceptions logged at the end,
        /// returns false.
        /// </summary>
        private bool AddComputerToTrustedHosts()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Host))
                {
                    return false;
                }

                lock (trustedHostsLock)
                {
                    string? currentTrustedHosts = null;
                    try
                    {
                        var options = new Dictionary<string, object>
                        {                            
                            { "Path", @"WSMan:\localhost\Client\TrustedHosts" },                            
                        };

                        // Reads the current list through the WSMan drive; if it cannot be read the
                        // method returns before writing, so an unknown list is never overwritten.
                        var result = localSession.TryInvokePipeCommand("Get-Item", options);

                        if (result?.Error is null && result?.Objects?.Any() == true)
                        {
                            currentTrustedHosts = result.Objects.FirstOrDefault()?.GetValue<string>("Value");
                            logger.Info("WSMan TrustedHosts value: " + currentTrustedHosts);
                        }
                        else
                        {
                            logger.Warn("Failed to get WSMan TrustedHosts", result?.Error);
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Failed to get WSMan TrustedHosts", ex);
                        return false;
                    }

                    var trustedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (!string.IsNullOrEmpty(currentTrustedHosts))
                    {
                        // Splits on commas, trims, drops blanks and compares case-insensitively:
                        // "hostA, HOSTB,," with Host "hostb" gives {hostA, HOSTB}, which already
                        // contains the host, so nothing is written.
                        trustedHosts = currentTrustedHosts.Split(",").Select(e => e.Trim()).Where(e => !string.IsNullOrWhiteSpace(e)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                        // "*" already trusts every host, so adding one changes nothing and a retry
                        // would meet the same conditions.
                        if (trustedHosts.Contains("*"))
                        {
                            logger.Info("All hosts are Trusted. Skip adding.");
                            return false;
                        }

                        if (trustedHosts.Contains(Host))
                        {
                            logger.Info($"Computer '{Host}' is already added to TrustedHosts. '{currentTrustedHosts}'");
                            return false;
                        }
                    }

                    trustedHosts.Add(Host);

                    // Entries are joined in HashSet enumeration order, which need not match the
                    // order read.
                    var newTrustedHosts = string.Join(",", trustedHosts);

                    logger.Info("trustedHosts new Value: " + newTrustedHosts);

                    var args = new Dictionary<string, object>
                    {                        
                        { "Path", @"WSMan:\localhost\Client\TrustedHosts" },
                        { "Value", newTrustedHosts },
                        { "Force", true },
                    };

                    try
                    {
                        var setResult = localSession.TryInvokePipeCommand("Set-Item", args);
                        if (setResult?.Error is not null)
                            throw setResult.Error;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to update TrustedHosts", ex);
                        CleanTrustedHostsPolicy();

                        var retryResult = localSession.TryInvokePipeCommand("Set-Item", args);
                        if (retryResult?.Error is not null)
                            throw retryResult.Error;
                    }

                    return true;
                }
            }
            catch(Exception ex)
            {
                logger.Error($"Cannot add '{Host}' to TrustedHosts", ex);
            }

            return false;
        }

        /// <summary>
        /// Opens the machine policy key for writing and deletes its TrustedHosts value; any
        /// exception, such as a missing key or value, is logged and swallowed so the caller's retry
        /// still runs.
        /// </summary>
        private void CleanTrustedHostsPolicy()
        {
            try
            {
                const string policyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\WinRM\Client";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(policyKeyPath, true)!)
                {
                    logger.Info("Deleting trustedHosts policy value");

                    key.DeleteValue("TrustedHosts");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Cannot delete TrustedHosts policy value", ex);
            }
        }

        /// <summary>
        /// direction is the name of the Copy-Item parameter that takes the session, "ToSession" or
        /// "FromSession"; an error from the call is thrown rather than returned.
        /// </summary>
        private IEnumerable<IShellObject> CopyItem(string source, string target, string direction)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            parameters.Add("Path", source);
            parameters.Add("Destination", target);
            parameters.Add(direction, remoteSession!.BaseObject);

            var result = localSession.TryInvokePipeCommand("Copy-Item", parameters)!;

            if (result.Error is not null)
                throw result.Error;

            return result.Objects;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Remove-PSSession closes the remote shell; a failure is only logged, so Dispose does
            // not throw from this step. The local session is not disposed here.
            if (remoteSession is not null)
            {
                try
                {
                    Dictionary<string, object> removeParams = new Dictionary<string, object>();
                    removeParams.Add("Session", remoteSession.BaseObject);
                    localSession.InvokePipeCommand("Remove-PSSession", removeParams);
                    logger.Info("Remote session is removed");
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to remove a remote session", ex);
                }
            }
        }
    }
}
