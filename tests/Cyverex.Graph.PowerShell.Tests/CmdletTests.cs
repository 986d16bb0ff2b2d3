using System.Management.Automation;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.PowerShell.Model;
using Xunit;

namespace Cyverex.Graph.PowerShell.Tests;

/// <summary>
/// The cmdlets as a script runs them: connect to the admin service at 127.0.0.1, then read, change and remove its users.
/// Each test has its own runspace and service, so the users start the same.
/// </summary>
public sealed class CmdletTests : IDisposable
{
    private readonly ModuleRunspace _module = new ModuleRunspace();

    public void Dispose() => _module.Dispose();

    private static string Prop(PSObject resource, string name) => resource.Properties[name]?.Value?.ToString();

    [Fact]
    public void Connect_WithApplicationAndPassword_SignsInAtTheDiscoveredTokenEndpointAndLoadsTheSchema()
    {
        var session = (Session)Assert.Single(_module.Connect()).BaseObject;

        Assert.Equal(_module.Service.BaseUrl + "graph", session.GraphEnvironment);
        Assert.NotNull(session.GetSchema().FindType("cyverex.test.user"));
        Assert.Equal(new[]
        {
            "GET /oauth2/v2.0/.well-known/openid-configuration",
            "POST /oauth2/v2.0/token",
            "GET /graph/$metadata"
        }, _module.Service.Requests.ToArray());
    }

    [Fact]
    public void Connect_WithAWrongPassword_FailsWithTheTokenEndpointsAnswer()
    {
        var error = Assert.ThrowsAny<RuntimeException>(() => _module.Connect("wrong"));

        var refused = Assert.IsType<Cyverex.Graph.Client.OAuth.OAuthProtocolException>(error.InnerException);
        Assert.Equal("invalid_grant", refused.ErrorCode);
        Assert.Contains("The user name, password or client is not known here.", refused.Message);
        Assert.DoesNotContain(_module.Service.Requests, r => r.Contains("$metadata"));
    }

    [Fact]
    public void GetResource_WithFilterAndProperties_SendsTheODataQueryAndReturnsTheMatchingUsers()
    {
        _module.Connect();

        var users = _module.Run(ps => ps.AddCommand("Get-CGraphResource")
            .AddParameter("ResourceType", "users")
            .AddParameter("Filter", "department -eq 'Sales' -and accountEnabled -eq $true")
            .AddParameter("Properties", new[] { "id", "displayName" }));

        Assert.Equal("GET /graph/users?$filter=department eq 'Sales' and accountEnabled eq true&$select=id,displayName", _module.Service.Requests.Last());
        var user = Assert.Single(users);
        Assert.Equal("u1", Prop(user, "Id"));
        Assert.Equal("Ann Lee", Prop(user, "DisplayName"));
    }

    [Fact]
    public void SetResource_PatchesTheGivenPropertyOfTheUser()
    {
        _module.Connect();

        _module.Run(ps => ps.AddCommand("Set-CGraphResource")
            .AddParameter("ResourceType", "users")
            .AddParameter("Identifier", "u2")
            .AddParameter("Properties", new System.Collections.Hashtable { ["department"] = "Finance" }));

        Assert.Contains("PATCH /graph/users(id='u2')", _module.Service.Requests);
        Assert.Equal("Finance", _module.Service.Users["u2"]["department"]);
        Assert.Equal("Bob Ray", _module.Service.Users["u2"]["displayName"]);
    }

    [Fact]
    public void SetResource_WithAListItemThatIsNoPropertySet_SendsTheListUnchanged()
    {
        _module.Connect();

        _module.Run(ps => ps.AddCommand("Set-CGraphResource")
            .AddParameter("ResourceType", "users")
            .AddParameter("Identifier", "u2")
            .AddParameter("Properties", new System.Collections.Hashtable { ["assignedLicenses"] = new object[] { "plain" } }));

        Assert.Contains("PATCH /graph/users(id='u2')", _module.Service.Requests);
        Assert.Equal("[\"plain\"]", _module.Service.Users["u2"]["assignedLicenses"]);
    }

    [Fact]
    public void RemoveResource_DeletesTheUser()
    {
        _module.Connect();

        _module.Run(ps => ps.AddCommand("Remove-CGraphResource").AddParameter("ResourceType", "users").AddParameter("Identifier", "u3"));

        Assert.Equal("DELETE /graph/users(id='u3')", _module.Service.Requests.Last());
        Assert.False(_module.Service.Users.ContainsKey("u3"));
    }

    [Fact]
    public void ResourceType_IsADynamicParameterOfferingTheSchemasEntitySets()
    {
        _module.Connect();

        var parameter = _module.Run(ps => ps.AddScript("(Get-Command Get-CGraphResource -ArgumentList @()).Parameters['ResourceType']"));
        var validValues = ((ParameterMetadata)Assert.Single(parameter).BaseObject).Attributes.OfType<ValidateSetAttribute>().Single().ValidValues;

        Assert.Contains("users", validValues);
        Assert.Contains("groups", validValues);
        var refused = Assert.ThrowsAny<ParameterBindingException>(() => _module.Run(ps => ps.AddCommand("Get-CGraphResource").AddParameter("ResourceType", "devices")));
        Assert.Equal("ResourceType", refused.ParameterName);
    }

    [Fact]
    public void GetResource_WithABadFilter_FailsWithTheParseErrorAndWhereParsingStoppedAndSendsNoRequest()
    {
        _module.Connect();
        var sent = _module.Service.Requests.Count;
        List<ErrorRecord> errors = null;

        var failure = Assert.ThrowsAny<RuntimeException>(() => _module.Run(
            ps => ps.AddCommand("Get-CGraphResource").AddParameter("ResourceType", "users").AddParameter("Filter", "department -eq"),
            out errors));

        var reported = failure.InnerException as CGraphCmdletException ?? Assert.IsType<CGraphCmdletException>(failure.ErrorRecord.Exception);
        Assert.Equal("The filter cannot be parsed.", reported.Message);
        Assert.Equal(500, reported.HttpStatus);
        Assert.Equal("Unexpected token at column 16.", reported.InnerException.Message);
        Assert.Contains(errors, e => e.Exception.Message == "Unexpected token at column 16." && e.CategoryInfo.Category == ErrorCategory.ResourceUnavailable);
        Assert.Equal(sent, _module.Service.Requests.Count);
    }
}
