/*
 * Builds and runs the agent's generic host. It sets proxy credentials, moves the working directory
 * to the executable's folder, and, when started with --service, uses a Windows service lifetime
 * and trimmed logging. It registers configuration, the feature services, the workflow and three
 * worker singletons that the host runs as hosted services, and layers optional JSON settings files
 * on top. After Build, client services are initialized, then Run blocks until the host stops.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using DSInternals.DataStore;
using Cyverex.Agent.ForestRecovery.Client.Extensions;
using Cyverex.Agent.ForestRecovery.Common.Extensions;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Extensions;
using Cyverex.Agent.ForestRecovery.Extensions;
using Cyverex.Agent.Backup;
using Cyverex.Agent.ForestRecovery.Storage.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Extensions.Options;
using Vanara.PInvoke;
using Cyverex.Agent.ForestRecovery.Logging;
using Cyverex.Agent.ForestRecovery.Workers;
using Microsoft.Extensions.Hosting.WindowsServices;
using log4net;
using System.Net;
using System.Net.Http;
using Ensure.That;



namespace Cyverex.Agent.ForestRecovery
{
    public class Program
    {
        private const string ServiceMode = "--service";

        public static void Main(string[] args)
        {
            // Necesario para que el canal Management logre salir por proxy con autenticación integrada correctamente
            HttpClient.DefaultProxy.Credentials = CredentialCache.DefaultCredentials;


            var host = CreateHostBuilder(args).Build();

            // Resolved only for these start-up messages; the null-conditional calls let start-up
            // go on even if no ILog is registered.
            var logger = host.Services.GetService<ILog>();
            logger?.Info("Initializing services");
            InitializeServices(host);

            logger?.Info("Starting agent");
            host.Run();
        }

        private static IHostBuilder CreateHostBuilder(string[] args) {
            // Relative paths, including the appsettings files added below, resolve against the
            // executable's folder rather than the directory the process was launched from.
            Directory.SetCurrentDirectory( Path.GetDirectoryName( Assembly.GetEntryAssembly().Location) );
            return Host.CreateDefaultBuilder(args).UseDefaultServiceProvider( options => {
                // With scope and on-build validation off, a registration that cannot be resolved
                // fails when it is first requested instead of when Build runs.
                options.ValidateScopes = false;
                options.ValidateOnBuild = false;
            } ).ConfigureServices((ctx, services) => {

                // Configurar Log4Net con los destinos del config
                services.AddLog4Net(ctx.Configuration);
                // Registered after the defaults, so this ServiceLifetime is the IHostLifetime the
                // host resolves, and start and stop follow the Windows service control manager.
                if (args.Contains(ServiceMode))
                    services.AddSingleton<IHostLifetime, ServiceLifetime>();

            }).ConfigureLogging( ( logging ) => {
                if( args.Contains( ServiceMode ) ) {
                    // In service mode the default providers are dropped, leaving only the core
                    // provider and, on Windows, the Event Log.
                    logging.ClearProviders();
                }
                logging.AddProvider( new CoreLoggerProvider() );
                // The Event Log exists on Windows only; elsewhere the provider would fail the start.
                if( OperatingSystem.IsWindows() ) {
                    logging.AddEventLog( eventLogSettings => {
                        eventLogSettings.SourceName = "DR Agent";
                        eventLogSettings.LogName = "Daltator DR Agent";
                    } );
                }
            } ).ConfigureServices((hostContext, services) => {
                services.AddSingleton(serviceProvider => hostContext.Configuration as IConfigurationRoot);
                        
                services.AddConfigOptions( hostContext.Configuration )
                        .AddCommonServices( hostContext.Configuration )
                        .AddCoreServices( hostContext.Configuration )
                        .AddClientServices( hostContext.Configuration )
                        .AddStorageServices( hostContext.Configuration )
                        .AddBackupServices(hostContext.Configuration)
                        .AddRestoreServices(hostContext.Configuration)
                        .AddNativeApiServices(hostContext.Configuration);
                services.AddSingleton<IWorkflow, Workflow>();
                services.AddSingleton<IWorkflowContextParams, WorkflowContextParams>();
                services.AddTransient<IInitializationTask, Services.WatchDogInitTask>();
                services.AddTransient<IInitializationTask, Services.AgentDetailsInitTask>();
                services.AddAgentActions();
                // Each worker is a singleton and its hosted-service factory returns that same
                // instance, so code injecting a worker type gets the object the host actually
                // runs; hosted services start in this registration order.
                services.AddSingleton<WorkerEngine>();
                services.AddSingleton<ManagementWorker>();
                services.AddSingleton<InitializationWorker>();
                services.AddHostedService( serviceProvider => {
                    return serviceProvider.GetService<WorkerEngine>();
                }).AddHostedService( serviceProvider => {
                    return serviceProvider.GetService<ManagementWorker>();
                } ).AddHostedService( serviceProvider => {
                    return serviceProvider.GetService<InitializationWorker>();
                } );

            }).ConfigureAppConfiguration(configBuilder => {
                configBuilder.AddJsonFile( $"appsettings.config.json", true, true );
                // Both files are optional and reload on change; the machine-named file is added
                // last, so its keys override the same keys from the shared file.
                configBuilder.AddJsonFile( $"appsettings.{Environment.MachineName}.json", true, true );
            } );
        }


        /// <summary>
        /// Called after Build and before Run, so client services are set up on the built container
        /// before any hosted service starts.
        /// </summary>
        static void InitializeServices( IHost host ) {
            host.Services.UseClientServices();
        }

    }
}
