/*
 * Base for agent actions that change DNS, holding a PowerShell engine and restore settings read
 * from options at construction. WaitingForDNSServerAsync polls the local DNS server through a
 * generated script, starting or restarting the DNS service between tries, until a zone can be read
 * or the attempts run out. ExtractModule writes an embedded .psm1 script into a new temporary
 * folder, and Cleanup removes such a path without letting failures escape.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Options;
using static Cyverex.Agent.ForestRecovery.Utils.ResourceUtils;

namespace Cyverex.Agent.ForestRecovery;

public abstract class UpdateDNSBase : AgentAction
{
    protected IPowerShellEngine _powerShell;

    protected RestoreConfig _restoreConfig;

    protected async Task WaitingForDNSServerAsync()
    {
        // A zero attempt count becomes 1 so the division below cannot fail.
        var attempts = _restoreConfig.WaitDNSAttempts != 0 ? _restoreConfig.WaitDNSAttempts : 1;
        // The total timeout in seconds is split evenly across attempts in whole milliseconds; a
        // timeout of 60 with 4 attempts gives 15000 ms per sleep.
        var wait = _restoreConfig.WaitDNSTimeout * 1000 / attempts;
        var restart = _restoreConfig.RestartDNSOnAttempt;

        // The script checks the counter before incrementing it, so the loop runs attempts + 1
        // times. Success clears $error and breaks, while failures start a stopped service and
        // sleep. Every restart-th attempt forces a stop and start of the service.
        await _powerShell.InvokePSScriptAsync<string>(
            @$"
                $ProgressPreference='Continue'
                $DebugPreference ='Continue'

                import-module DNSServer -ErrorAction Stop

                $attempt=0
                while(($attempt++) -le {attempts} ){{
                    try{{

                        Write-Progress ('{Messages.Action_DnsTryToConnect}' -f $attempt)
                        if ((Get-DnsServerZone -ComputerName 127.0.0.1 -ErrorAction SilentlyContinue | select -first 1)){{
                            $error.Clear()
                            break;
                        }} else {{
                            Write-Debug $error[0]
                            Get-Service DNS | where Status -eq 'Stopped' | Start-Service
                            sleep -Milliseconds {wait}
                        }}

                        Clear-DnsServerCache -Force -ErrorAction SilentlyContinue

                    }} catch {{
                        Write-Debug $_
                        Get-Service DNS | where Status -eq 'Stopped' | Start-Service
                        sleep -Milliseconds {wait}
                    }}

                    if(($attempt % {restart}) -eq 0){{
                        Write-Progress '{Messages.Action_DnsTryToRestart}'
                        Get-Service DNS | where Status -ne 'Stopped' | Stop-Service -Force
                        Get-Service DNS | where Status -ne 'Running' | Start-Service
                    }}

                }}
            ", true);
    }

    internal string ExtractModule(string module)
    {
        var temp = Environment.GetEnvironmentVariable("TEMP");

        // The GUID segment keeps separate extractions apart; the file lands at
        // TEMP\<guid>\<module>\<module>.psm1.
        var path = Path.Combine(temp, Guid.NewGuid().ToString(), module);

        Directory.CreateDirectory(path);
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();

        using var file = File.CreateText(Path.Combine(path, module + ".psm1"));
        using var content = assembly.GetResourceStream("PSScripts/" + module + ".psm1");

        EnsureArg.IsNotNull(content, $"Embedded resource $" + module + ".psm1");

        // Raw bytes go to the underlying stream, bypassing the text writer's encoding.
        content.CopyTo(file.BaseStream);

        // Returns the module folder, not the .psm1 file path.
        return path;
    }

    internal void Cleanup(string tempFileName)
    {
        try
        {
            // Accepts either a directory, which is removed recursively, or a single file.
            if ((File.GetAttributes(tempFileName) & FileAttributes.Directory) == FileAttributes.Directory)
            {
                Directory.Delete(tempFileName, true);
            }
            else
            {
                File.Delete(tempFileName);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a path that does not exist, is logged as a warning instead of
            // being thrown.
            _log.Warn("Unable to delete file " + tempFileName, ex);
        }
    }

    public UpdateDNSBase(ILog log, IPowerShellEngine powerShell, IOptions<RestoreConfig> options) : base(log)
    {
        _powerShell = powerShell;
        // Options are read once here, so later configuration changes are not seen.
        _restoreConfig = options.Value;
    }
}
