using System.ComponentModel;
using System.ServiceProcess;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Cyverex.ServiceManager;

///////////////////////////////////////////////////////////////////////////////
/// <summary>
/// Runs a web host as a Windows service: the base of HostService. ASP.NET Core's
/// Microsoft.AspNetCore.Hosting.WindowsServices package, which held this class, is not part of
/// .NET 10, so it stands here with the same hooks. Starting the service starts the host; the
/// host stopping on its own stops the service; stopping the service stops and disposes the host.
/// </summary>
[DesignerCategory("Code")]
public class WebHostService : ServiceBase
{
    private readonly IWebHost host;
    private bool stopRequestedByWindows;

    public WebHostService(IWebHost host)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
    }

    protected sealed override void OnStart(string[] args)
    {
        OnStarting(args);

        host.Start();

        OnStarted();

        host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopped.Register(() =>
        {
            if (!stopRequestedByWindows)
            {
                Stop();
            }
        });
    }

    protected sealed override void OnStop()
    {
        stopRequestedByWindows = true;
        OnStopping();
        try
        {
            host.StopAsync().GetAwaiter().GetResult();
        }
        finally
        {
            host.Dispose();
            OnStopped();
        }
    }

    protected virtual void OnStarting(string[] args) { }

    protected virtual void OnStarted() { }

    protected virtual void OnStopping() { }

    protected virtual void OnStopped() { }
}
