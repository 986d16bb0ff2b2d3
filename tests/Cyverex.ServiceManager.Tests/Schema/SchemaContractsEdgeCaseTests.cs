using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Schema;

public class SchemaContractsEdgeCaseTests
{
    [Fact]
    public void Get_ReadsAStoredNumberAsANullableNumber()
    {
        // a number read from JSON is stored as a long
        var item = new GraphObject();
        item.Set("port", 5986L);

        Assert.Equal(5986, item.Get<int?>("port"));
    }

    [Fact]
    public void Get_ReadsAStoredEnumNameAsANullableEnum()
    {
        // an enum value read from JSON is stored as its name
        var item = new GraphObject();
        item.Set("browseInSameWindow", "Enabled");

        Assert.Equal(preferenceSwitchValue.Enabled, item.Get<preferenceSwitchValue?>("browseInSameWindow"));
    }

    [Fact]
    public void UnsetFolderOptionSwitch_ReadsAsNull()
    {
        // the GPO converter sets a switch the preference file leaves out to null
        var preference = new gpoFolderOptionsPreference { browseInSameWindow = null };

        Assert.Null(preference.browseInSameWindow);
    }

    [Fact]
    public void UnscheduledJob_HasNoNextRunTime()
    {
        var unscheduled = new job();

        Assert.Null(unscheduled.nextRunDateTime);
    }

    [Fact]
    public void SetKeyValue_UpdatesAnExistingUntypedEntry()
    {
        var record = new GraphObject();
        record.Set("parameters", new[]
        {
            new GraphObject(new Dictionary<string, object> { ["name"] = "userPrincipalName", ["value"] = "old@contoso.com" })
        });

        record.SetKeyValue("parameters", "userPrincipalName", "new@contoso.com");

        var entry = Assert.Single(record.GetAsGraphCollection<keyValuePair>("parameters"));
        Assert.Equal("new@contoso.com", entry.value);
    }
}
