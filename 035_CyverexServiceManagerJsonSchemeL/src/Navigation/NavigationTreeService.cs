/*
 * Produces the navigation links for the UI. In the admin UI a group tree is read from a JSON
 * template and pruned using navigation annotations; otherwise the result is a fixed dashboard link
 * followed by one link per singleton. Pruning drops entries whose navigation order is zero or
 * below, and drops a group left with no children unless its singleton has a custom body.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.UserControls.Navigation;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Navigation
{
  internal class NavigationTreeService : INavigationTreeService
  {
    private readonly INavigationAnnotationsService annotationService;
    private readonly IFileSystemService fileSystemService;
    private readonly ISchemeRequestContext context;
    /// <summary>
    /// Icon names for known singleton ids; any other singleton gets "CheckboxIndeterminate".
    /// </summary>
    private readonly Dictionary<string, string> singletonIcons = new()
    {
      { "settings", "Settings" },
      { "configuration", "DeveloperTools" },
    };

    public NavigationTreeService(INavigationAnnotationsService annotationService, IFileSystemService fileSystemService, ISchemeRequestContext context) {
      EnsureThat.EnsureArg.IsNotNull(annotationService, nameof(annotationService));
      EnsureThat.EnsureArg.IsNotNull(fileSystemService, nameof(fileSystemService));
      EnsureThat.EnsureArg.IsNotNull(context, nameof(context));
      this.annotationService = annotationService;
      this.fileSystemService = fileSystemService;
      this.context = context;
    }

    public async Task<NavLink[]> GetAsync() {
      NavLink[] result;
      if (context.IsAdminUI)
      {
        result = await GetAdminNavigationTreeAsync();
      }
      else
      {
        result = await GetGraphNavigationTreeAsync();
      }
      return result;
    }

    public async Task<NavLink[]> GetAdminNavigationTreeAsync() {
      // The template is resolved through the file system service and read again on every call.
      var navTreePath = fileSystemService.GetFullPath("UITemplates\\AdminNavTree.json");
      NavLink[] groups = JsonConvert.DeserializeObject<NavLink[]>(File.ReadAllText(navTreePath));
      var singletons = await annotationService.GetSingletonsAsync();
      HashSet<NavLink> removedGroups = new();
      foreach (NavLink group in groups)
      {
        var initialChildren = group.ChildrenOrders;
        // A Path without "/" (a null Path included) marks the group as a singleton candidate,
        // matched to a singleton by namespace name.
        bool isSingleton = group.Path?.Contains("/") != true;
        var groupSingleton = isSingleton ? singletons.FirstOrDefault(a => a.Namespace?.name.Is(group.Path) ?? false) : null;
        // Childless group: a matched singleton with Position <= 0 removes it; an unmatched
        // singleton candidate is kept; a non-singleton is removed only when its annotation has
        // order <= 0, so a missing annotation keeps it.
        if (initialChildren is null || !initialChildren.Any())
        {
          if (groupSingleton is not null)
          {
            if (groupSingleton.Position <= 0)
            {
              removedGroups.Add(group);
            }
          }
          else if (!isSingleton)
          {
            var navigationAnnotations = await annotationService.GetNavigationAnnotationsAsync(new[] { group.Path });
            var annotation = navigationAnnotations?.FirstOrDefault(a => a.Path == group.Path);
            if (annotation?.NavigationOrder <= 0)
            {
              removedGroups.Add(group);
            }
          }
        }
        else
        {
          var children = group.ChildrenOrders;
          // Children named by a link id are left out here and judged below by their link
          // annotations.
          if (group.Links?.Any() ?? false)
          {
            children = children.Where(c => !group.Links.Any(l => l.Id.Equals(c, StringComparison.OrdinalIgnoreCase))).ToArray();
          }

          if (children.Any())
          {
            var childAnnotations = await annotationService.GetNavigationAnnotationsAsync(children);

            // Unlike links, a non-link child with no annotation is dropped, since null > 0 is
            // false. Example: [a, b, linkX] with a=2 and b=0 becomes [a, linkX].
            group.ChildrenOrders = group.ChildrenOrders
              .Where(l => !children.Contains(l) || (childAnnotations?.FirstOrDefault(a => a.Path == l)?.NavigationOrder > 0))
              .ToArray();
          }

          if (group.Links?.Any() ?? false)
          {
            var linkAnnotations = await annotationService.GetNavigationAnnotationsAsync(group.Links?.Select(a => a.Path));
            // Dashboard links are never removed, and links without an annotation stay; removed
            // link ids are also taken out of ChildrenOrders, ignoring case.
            var removedLinks = group.Links.Where(l => !l.Path.EndsWith("dashboard") && (linkAnnotations?.FirstOrDefault(a => a.Path == l.Path)?.NavigationOrder <= 0)).ToArray();
            group.Links = group.Links.Where(l => !removedLinks.Contains(l)).ToArray();
            group.ChildrenOrders = group.ChildrenOrders.Where(c => !removedLinks.Any(l => l.Id.Equals(c, StringComparison.OrdinalIgnoreCase))).ToArray();
          }

          // If pruning left only a dashboard entry, the group is emptied: [dashboard, users,
          // roles] cut to [dashboard] becomes empty and then removed below.
          if (group.ChildrenOrders?.Length < initialChildren?.Length 
              && group.ChildrenOrders.Length == 1 
              && group.ChildrenOrders.First().EndsWith("dashboard"))
          {
            group.ChildrenOrders = Array.Empty<string>();
            group.Links = Array.Empty<NavLink>();
          }

          // A singleton with a custom body keeps its group, made selectable, even with no children
          // left.
          if (groupSingleton?.HasCustomBody ?? false)
          {
            group.IsSelectable = true;
          }
          else
          {
            if (!group.ChildrenOrders.Any())
            {
              removedGroups.Add(group);
            }
          }
        }
      }

      // Groups were changed in place; the kept ones are returned in template order.
      return groups.Where(g => !removedGroups.Contains(g)).ToArray();
    }

    public async Task<NavLink[]> GetGraphNavigationTreeAsync() {
      // The dashboard link always comes first, ahead of every singleton.
      var dashboard = new NavLink
      {
        Name = "Dashboard",
        Id = "/",
        Icon = "ViewDashboard",
        Path = "dashboard",
      };
      // Each singleton id serves as both Id and Path, and also builds the URL its child links are
      // loaded from.
      var singletons = (await annotationService.GetSingletonsAsync()).Select(n => {
        var id = n.Namespace.name;
        return new NavLink
        {
          Id = id,
          Path = id,
          Name = n.Displayname,
          Icon = singletonIcons.ContainsKey(id) ? singletonIcons[id] : "CheckboxIndeterminate",
          ChildLinksSourceUrl = "v0/" + id + "/effectiveNavigationProperties",
        };
      });
      return new[] { dashboard }.Concat(singletons).ToArray();
    }
  }
}
