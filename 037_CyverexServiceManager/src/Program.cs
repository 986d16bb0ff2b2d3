/*
 * Builds the web host, installs a process-wide handler that logs unhandled exceptions and writes a
 * crash dump, then runs the host as a Windows service or in the console. The builder chains
 * logging, injection, the HTTP engine and a cloud relay server onto the default ASP.NET Core
 * builder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Extensions;
using Cyverex.ServiceManager.Logging;
using Cyverex.ServiceManager.Logging.Extensions;
using Cyverex.ServiceManager.Service.Extensions;
using Cyverex.ServiceManager.Service.Configuration;
using Cyverex.ServiceManager.Common.Extensions;
using Ensure = Ensure.That.Ensure;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager;

public class Program
{
    private const string ServiceMode = "--service";

    public static void Main(string[] args)
    {
        ConfigurationFile.Patch();

        var host = CreateWebHostBuilder(args).Build();

        var globalLogger = host.Services.GetService<IEventLog>();
        var messageLogger = host.Services.GetService<IMessageLogger>();

        // Runs the async logger synchronously, passing only the event id and the exception
        // converted to execution errors.
        void LogError(EventLogId eventId, Exception exception)
        {
            AsyncHelper.Run(() => messageLogger.LogMessageAsync
            (
                null,
                null,
                null,
                null,
                eventId,
                null,
                exception.ToExecutionErrors()
            ));
        }

        AppDomain.CurrentDomain.UnhandledException += (sender, evt) =>
        {
            var ex = evt?.ExceptionObject as Exception;

            if (ex is not null)
            {
                LogError(EventLogId.ServiceCrash, ex);
            }

            // Cancellation exceptions are still logged but produce no dump.
            if (ex is OperationCanceledException || ex is System.Threading.Tasks.TaskCanceledException || ex?.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                return;
            }

            try
            {
                CreateDump();
            }
            catch (Exception dumpException)
            {
                // A dump failure is logged under the same crash id rather than escaping the
                // handler.
                LogError(EventLogId.ServiceCrash, dumpException);
            }
        };

        try
        {
            // The --service argument runs the host through HostService under the service control
            // manager; otherwise it runs as a console process.
            if (args.Contains(ServiceMode))
            {
                ServiceBase.Run(new HostService(host));
            }
            else
            {
                host.Run();
            }
        }
        catch (Exception ex)
        {
            // Start or run failures are logged as ServiceStartFailed and not rethrown.
            AsyncHelper.Run(() => messageLogger.LogMessageAsync
            (
                null,
                null,
                null,
                null,
                EventLogId.ServiceStartFailed,
                null,
                ex.ToExecutionErrors()
            ));
        }
    }

    public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
        WebHost.CreateDefaultBuilder<Startup>(args)
            .ConfigureServices(svc =>
            {
                svc.AddCommandLine(args);
            })
            .ConfigureCoreLogging()
            .ConfigureInjectionServices()
            .ConfigureHttpEngine()
            .UseContentRoot(AppContext.BaseDirectory)
            .UseDefaultServiceProvider(o =>
            {
                // With scope validation off, scoped services can be resolved from the root
                // provider without an error.
                o.ValidateScopes = false;
            })
            .AddServer(builder => builder.UseCloudRelay());

    public static void CreateDump()
    {
        var location = typeof(Program).Assembly.Location;
        var dir = Path.GetDirectoryName(location);

        var exe = Path.Combine(dir, "createdump.exe");

        // createdump.exe must sit next to the assembly; without it no dump is written.
        if (!File.Exists(exe))
        {
            return;
        }

        var process = Process.Start(exe, $"-f %e.%p.%t.dmp {Process.GetCurrentProcess().Id}");
        // Waits at most 10 * 60 * 1000 = 600000 ms, ten minutes, for the dump to finish.
        process.WaitForExit(10 * 60 * 1000);
    }
}
