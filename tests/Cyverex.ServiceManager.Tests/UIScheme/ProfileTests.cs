using System.Security.Claims;
using Cyverex.ServiceManager.JsonScheme.Logic.Profile;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyverex.ServiceManager.Tests.UIScheme;

public class ProfileTests
{
    // The account's profile elements as the store would hold them; SQL Server is not here.
    private sealed class ProfileElements : IExternalRequestService
    {
        public readonly List<GraphObject> Items = new();

        public Task<List<GraphObject>> SearchAllAsync(IEnumerable<string> path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null)
            => Task.FromResult(Items.Select(i => new GraphObject(i)).ToList());

        public Task<GraphObject> CreateAsync(IEnumerable<string> path, GraphObject values)
        {
            values.Set("objectPath", string.Join("/", path) + "/" + Items.Count);
            Items.Add(values);
            return Task.FromResult(values);
        }

        public Task<GraphObject> UpdateAsync(IEnumerable<string> path, GraphObject values, bool patch = false)
        {
            Items.RemoveAll(i => i.Get<string>("objectPath") == string.Join("/", path));
            Items.Add(values);
            return Task.FromResult(values);
        }

        public Task DeleteAsync(IEnumerable<string> path)
        {
            Items.RemoveAll(i => i.Get<string>("objectPath") == string.Join("/", path));
            return Task.CompletedTask;
        }

        public Task<GraphObject> GetAsync(IEnumerable<string> path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null) => throw new NotSupportedException();
        public Task<GraphObject> GetAsync(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null) => throw new NotSupportedException();
        public Task<GraphObject> TryGetAsync(IEnumerable<string> path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, bool suppressAnyError = true) => throw new NotSupportedException();
        public Task<SearchResponse> SearchAsync(IEnumerable<string> path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null) => throw new NotSupportedException();
        public Task<GraphObject> SearchFirstAsync(IEnumerable<string> path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null) => throw new NotSupportedException();
        public Task<GraphObject> SearchFirstAsync(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null) => throw new NotSupportedException();
        public Task<List<GraphObject>> SearchPageAsync(IEnumerable<string> path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null) => throw new NotSupportedException();
        public Task<long> CountAsync(IEnumerable<string> path, IEnumerable<QueryOption> options = null) => throw new NotSupportedException();
        public Task<GraphObject> CreateAsync(string path, GraphObject values) => throw new NotSupportedException();
        public Task<BatchResponse> BatchCreateAsync(string path, IEnumerable<GraphObject> values) => throw new NotSupportedException();
        public Task LinkAsync(IEnumerable<string> leftPath, IEnumerable<string> rightPath) => throw new NotSupportedException();
        public Task UnlinkAsync(IEnumerable<string> leftPath, IEnumerable<string> rightPath) => throw new NotSupportedException();
        public Task<object> ExecuteActionAsync(IEnumerable<string> path, IDictionary<string, object> parameters, IDictionary<string, StringValues> customOptions = null) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Profile_PreferenceIsSavedAndReadBackWithTheCallersRole()
    {
        var store = new ProfileElements();
        var http = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, "GlobalAdmin") }, "test")) };
        var profile = new UserProfileService(store, new HttpContextAccessor { HttpContext = http });

        await profile.SaveElementAsync("grid", "users", JObject.Parse("{\"columns\":[\"name\"]}"));
        await profile.SaveElementAsync("grid", "users", JObject.Parse("{\"columns\":[\"name\",\"mail\"]}"));

        Assert.Single(store.Items);
        Assert.Equal(new[] { "users" }, await profile.GetElementsAsync("grid"));
        var read = await profile.GetElementAsync("GRID", "Users");
        Assert.Equal(new[] { "name", "mail" }, read["columns"]!.Select(c => (string)c));
        Assert.Equal("GlobalAdmin", (string)read["userRole"]);

        await profile.DeleteElementAsync("grid", "users");
        Assert.Null(await profile.GetElementAsync("grid", "users"));
    }
}
