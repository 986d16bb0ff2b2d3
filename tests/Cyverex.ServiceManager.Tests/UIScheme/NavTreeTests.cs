using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Navigation;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Logic;
using Cyverex.ServiceManager.JsonScheme.Logic.Navigation;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.UIScheme;

public class NavTreeTests
{
    // The model's root namespaces as the annotation service reports them.
    private sealed class Singletons : INavigationAnnotationsService
    {
        public Task<SingletonInfo[]> GetSingletonsAsync() => Task.FromResult(new[]
        {
            new SingletonInfo { Displayname = "Settings", Namespace = new serviceNamespace { name = "settings" }, Position = 1 },
            new SingletonInfo { Displayname = "Active Directory", Namespace = new serviceNamespace { name = "msAd" }, Position = 2 },
        });
        public Task<IEnumerable<NavigationInfo>> GetNavigationAnnotationsAsync(IEnumerable<string> schemaPaths) => throw new NotSupportedException();
        public bool IsNavigationEnabled(string path) => throw new NotSupportedException();
        public Task<bool> IsPathWritableAsync(string path) => throw new NotSupportedException();
    }

    // A graph portal request: no "csmclient: admin" header.
    private sealed class GraphRequest : ISchemeRequestContext
    {
        public System.Security.Claims.ClaimsPrincipal User => new();
        public Cyverex.ServiceManager.Service.Contracts.IWebApplicationInfo AppInfo => null;
        public bool IsAdminUI => false;
        public string Path => null;
        public IJsonSerializer Serializer => null;
    }

    [Fact]
    public async Task NavTree_ListsTheDashboardThenEveryRootOfTheModel()
    {
        var services = new ServiceCollection()
            .AddSingleton<INavigationAnnotationsService, Singletons>()
            .AddSingleton<IFileSystemService>(new FileSystemService(log4net.LogManager.GetLogger(typeof(NavTreeTests))))
            .AddSingleton<ISchemeRequestContext, GraphRequest>()
            .BuildServiceProvider();
        var type = typeof(SchemeRequestContext).Assembly.GetType("Cyverex.ServiceManager.JsonScheme.Logic.Navigation.NavigationTreeService")!;
        var tree = (INavigationTreeService)ActivatorUtilities.CreateInstance(services, type);

        var links = await tree.GetAsync();

        Assert.Equal(new[] { "dashboard", "settings", "msAd" }, links.Select(l => l.Path));
        Assert.Equal(new[] { "ViewDashboard", "Settings", "CheckboxIndeterminate" }, links.Select(l => l.Icon));
        Assert.Equal("v0/msAd/effectiveNavigationProperties", links[2].ChildLinksSourceUrl);
        Assert.Equal("Active Directory", links[2].Name);
    }
}
