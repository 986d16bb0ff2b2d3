/*
 * Stores per-user profile elements as named JSON blobs through an external request service, under
 * the current account's profile element collection. An element's name is its class and its name
 * joined by a dot. Every method first fetches the whole collection, converts the entries, then
 * filters them in memory. Reads add the caller's role, taken from the HTTP context, to the
 * returned JSON.
 */
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Profile;

public class UserProfileService : IUserProfileService
{
    /// <summary>
    /// Path segments of the current account's profile element collection, used by every search and
    /// create.
    /// </summary>
    private static readonly string[] ODataPath = new[] { "authority", "accounts", "me", "ProfileElements" };
    private readonly IHttpContextAccessor httpContextAccessor;

    private readonly IExternalRequestService requestService;

    public UserProfileService(IExternalRequestService requestService, IHttpContextAccessor httpContextAccessor)
    {
        this.requestService = requestService;
        this.httpContextAccessor = httpContextAccessor;
    }

    public async Task<IEnumerable<string>> GetElementsAsync(string elementClass)
    {
        // The prefix match is case-sensitive, and only the text between the first and second dot
        // is returned, so "grid.main.v2" under class "grid" yields "main".
        return (await requestService.SearchAllAsync(ODataPath))
            .Select(r => r.ToDerivedType<accountProfileElement>())
            .Where(p => p.name.StartsWith(elementClass + "."))
            .Select(p => p.name.Split(".")[1]);
    }

    public async Task<JToken> GetElementAsync(string elementClass, string name)
    {
        var element = (await requestService.SearchAllAsync(ODataPath))
            .Select(r => r.ToDerivedType<accountProfileElement>())
            .FirstOrDefault(p => p.name.Equals(elementClass + "." + name, StringComparison.OrdinalIgnoreCase));

        if (element == null)
        {
            return null;
        }

        // The stored data string is parsed again on each read, and the role property goes only
        // into the returned token, not back into storage.
        var json = JToken.Parse(element.data);
        // Takes the first role claim; with no role claim the property is set to null.
        json[StringUtils.ToCamelCase("UserRole")] = httpContextAccessor.HttpContext.User.Claims
            .FirstOrDefault(c => c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")?.Value;

        return json;
    }

    public async Task<JObject> SaveElementAsync(string elementClass, string name, JObject scheme)
    {
        var element = (await requestService.SearchAllAsync(ODataPath))
            .Select(r => r.ToDerivedType<accountProfileElement>())
            .FirstOrDefault(p => p.name.Equals(elementClass + "." + name, StringComparison.OrdinalIgnoreCase));

        var payload = new Dictionary<string, object>
        {
            ["name"] = elementClass + "." + name,
            ["data"] = scheme.ToString()
        };

        // An existing element keeps its object path and gets the new data, so it is updated in
        // place rather than duplicated.
        if (element != null)
        {
            element.Set("data", scheme.ToString());
        }

        var savedEntity = element == null ? await requestService.CreateAsync(ODataPath, new GraphObject(payload)) : await requestService.UpdateAsync(element.objectPath.Split("/"), element);

        _ = savedEntity.ToDerivedType<accountProfileElement>();

        // Returns the caller's scheme, not the stored entity.
        return scheme;
    }

    public async Task DeleteElementAsync(string elementClass, string name)
    {
        // Every element whose name matches, ignoring case, is deleted concurrently; with no match
        // the task list is empty and WhenAll completes at once.
        var tasks = (await requestService.SearchAllAsync(ODataPath))
            .Select(r => r.ToDerivedType<accountProfileElement>())
            .Where(p => p.name.Equals(elementClass + "." + name, StringComparison.OrdinalIgnoreCase))
            .Select(e => requestService.DeleteAsync(e.objectPath.Split("/")));

        await Task.WhenAll(tasks);
    }
}
