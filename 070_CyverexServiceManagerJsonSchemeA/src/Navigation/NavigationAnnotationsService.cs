/*
 * Builds navigation metadata for the service manager UI. GetSingletonsAsync reads the root
 * document and fetches effective annotations for every namespace in parallel, turning each into a
 * display name, a sort position and a custom-body flag. GetNavigationAnnotationsAsync groups the
 * requested paths by parent so that each parent gets one navigation-properties request.
 * IsNavigationEnabled wraps that lookup synchronously, and IsPathWritableAsync delegates to the
 * license check.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Extentions;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Navigation;

internal class NavigationAnnotationsService : INavigationAnnotationsService
{
    private readonly IExternalRequestService requestService;
    private readonly ILicenseCheck licenseCheck;

    public NavigationAnnotationsService(
        IExternalRequestService requestService,
        ILicenseCheck licenseCheck)
    {
        this.requestService = requestService;
        this.licenseCheck = licenseCheck;
    }

    public async Task<SingletonInfo[]> GetSingletonsAsync()
    {
        var root = (await requestService.GetAsync("root", null, null)).ToDerivedType<serviceRoot>(null);

        var getDisplayNamesTasks = root
            .namespaces
            .Select(n => requestService
                .ExecuteActionAsync(n.name.GetEffectiveAnnotationsPath())
                .ContinueWith(t => (IEnumerable<effectiveAnnotation>)t.Result, TaskScheduler.Default))
            .ToArray();

        try
        {
            // Failures are swallowed here so one failing namespace cannot abort the rest; each
            // task's fault is inspected on its own in the Zip below.
            await Task.WhenAll(getDisplayNamesTasks);
        }
        catch (Exception)
        {
        }

        var singletons = root
            .namespaces
            .Zip(getDisplayNamesTasks, (n, d) =>
            {
                // A faulted namespace yields null and is removed by the Where filter, so it is
                // absent from the result rather than shown with defaults.
                if (d.IsFaulted)
                    return default;

                // Only the first annotation set returned for the namespace is read.
                var annotations = d.Result?.FirstOrDefault();

                var displayName = annotations?.Get<string>(ShortTerms.DisplayName);
                var hasCustomBody = annotations?.Get<string>(ShortTerms.ContentBody)?.Length > 0;
                // Without a position term the value is -1, so unpositioned singletons sort ahead
                // of any with a position of zero or more.
                var position = annotations?.GetTermIntValue(ShortTerms.NavigationObjectPosition)
                    ?? -1;

                return new SingletonInfo
                {
                    Displayname = displayName ?? StringUtils.ToDisplayName(n.name),
                    Namespace = n,
                    Position = position,
                    HasCustomBody = hasCustomBody,
                };
            })
            .Where(s => s is not null)!
            .OrderBy(o => o!.Position);

        return singletons.ToArray()!;
    }

    public async Task<IEnumerable<NavigationInfo>> GetNavigationAnnotationsAsync(IEnumerable<string> schemaPaths)
    {
        if (schemaPaths is null || !schemaPaths.Any())
        {
            return Enumerable.Empty<NavigationInfo>();
        }

        // Each requested path is paired with the parent that GraphPath.RemoveChild gives, so
        // siblings can share a single request.
        var pathPairs = schemaPaths.Select(a => new Tuple<string, string>(a, GraphPath.RemoveChild(a))).ToArray();
        var result = new List<NavigationInfo>();

        var parentPaths = pathPairs.Select(a => a.Item2).Distinct().ToArray();

        for (int i = 0; i < parentPaths.Length; i++)
        {
            string parent = parentPaths[i];
            var childPaths = pathPairs.Where(a => a.Item2 == parent).Select(a => a.Item1);

            var annotations = Enumerable.Empty<navigationDescriptor>();
            try
            {
                var item = await requestService.ExecuteActionAsync(parent.GetEffectiveNavigationProperties());
                // If the result is not a navigationDescriptor sequence, annotations becomes null
                // and every child of this parent gets orders of 0.
                annotations = item as IEnumerable<navigationDescriptor>;
            }
            catch (Exception)
            {
                // Children of a parent whose request throws are skipped entirely and get no
                // NavigationInfo entry.
                continue;
            }

            result.AddRange(childPaths.Select(child =>
            {
                // A descriptor matches when its name joined to the parent equals the child path,
                // ignoring case.
                var annotation = annotations?
                            .FirstOrDefault(a =>
                                GraphPath.Build(parent, a.name)
                                    .Equals(child, StringComparison.OrdinalIgnoreCase));

                return new NavigationInfo(annotation?.navigationOrder ?? 0, annotation?.expandOrder ?? 0, child);
            }));
        }

        return result;
    }

    public bool IsNavigationEnabled(string path) => AsyncHelper.Run(async () =>
    {
        var annotations = await GetNavigationAnnotationsAsync(new[] { path });

        var annotation = annotations?.FirstOrDefault(a => a.Path == path);

        // A missing entry or the default order of 0 both count as disabled; only a positive
        // navigation order enables it.
        return annotation is not null && annotation.NavigationOrder > 0;
    });

    public async Task<bool> IsPathWritableAsync(string path)
    {
        var annotations = await licenseCheck.CheckPathAsync(path);

        // A null check result, an invalid license or a read-only flag all make the path
        // non-writable.
        return annotations?.Valid == true && annotations?.Readonly != true;
    }
}
