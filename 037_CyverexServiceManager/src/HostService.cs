using System;
using System.ComponentModel;
using System.ServiceProcess;
using log4net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager;

///////////////////////////////////////////////////////////////////////////////
/// <summary>
/// Provides the ability to control the Service Manager service application.
/// </summary>
[DesignerCategory("Code")]
public class HostService : WebHostService
{
    ////////////////////////////////////////////////////////////////////////////
    #region Constructor

    /// <summary>
    /// Constructs a new HostService instance using the specified web host.
    /// </summary>
    /// <param name="host">
    /// An IWebHost instance the represents the application.
    /// </param>
    public HostService
    (
        IWebHost host
    ) :
    base(host)
    {
        // Resolved eagerly so a missing registration fails when the service object is built, not
        // during a start or stop callback.
        logger = host.Services.GetRequiredService<ILog>();
        commandLine = host.Services.GetRequiredService<ICommandLine>();
        applicationStateControl = host.Services.GetRequiredService<IApplicationStateControl>();
    }

    #endregion Constructor
    ////////////////////////////////////////////////////////////////////////////
    #region Windows Service Overrides

    /// <summary>
    /// Provides an override for processing the OnStarting event.
    /// </summary>
    /// <param name="args">
    /// A string array of incoming arguments.
    /// </param>
    protected override void OnStarting
    (
        string[] args
    )
    {
        // Windows may pass a null argument array; it is logged as empty instead of throwing.
        logger.Info($"Executing {nameof(OnStarting)}. Args: {string.Join(" ", args ?? Array.Empty<string>())}");

        // Arguments from the service control manager are merged into the shared command line
        // before the base class starts the host.
        commandLine.Update(args, "CyverexGuardian");

        base.OnStarting(args);
    }

    /// <summary>
    /// Provides an override for processing the OnStarted event.
    /// </summary>
    protected override void OnStarted()
    {
        logger.Info($"Executing {nameof(OnStarted)}.");

        base.OnStarted();
    }

    /// <summary>
    /// Provides an override for processing the OnStopping event.
    /// </summary>
    protected override void OnStopping()
    {
        logger.Info($"Executing {nameof(OnStopping)}.");

        // Blocks the stop callback until the shutdown mode and shutdown message are
        // stored, so they are set before the base class stops the host.
        AsyncHelper
            .Run(async () =>
            {
                await applicationStateControl
                    .SetModeAsync(ApplicationOperatingMode.Shutdown);
                await applicationStateControl
                    .SetStateMessageAsync(Messages.Service_Shutdown);
            });

        base.OnStopping();
    }

    #endregion Windows Service Overrides
    ////////////////////////////////////////////////////////////////////////////
    #region Fields

    private readonly ILog logger;
    private readonly ICommandLine commandLine;
    private readonly IApplicationStateControl applicationStateControl;

    #endregion Fields
    ////////////////////////////////////////////////////////////////////////////
}
