using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Xunit;

namespace Cyverex.PolicyManager.Common.Tests;

public class FormFieldsTests
{
    [Fact]
    public void WebActionFormFieldsAreListedByLabel()
    {
        // A web action's form as the service reads it for the attribute policy: a section with fields,
        // a tab set whose tabs hold fields, a hidden field and an inline function that is not JSON.
        var action = new PSQueryPolicyRule
        {
            RuleId = Guid.NewGuid(),
            Type = RuleTypeHandleEnum.WebQueryCommand,
            WebFormDefinition = new WebFormDefinition
            {
                Form = @"[{""type"":""section"",""items"":[
                    {""key"":""mail"",""title"":""Mail"",""readonly"":true},
                    {""key"":""dept"",""title"":""Department"",""onFieldChange"":function(form){return true;}},
                    {""key"":""secret"",""title"":""Hidden"",""hideDef"":true}]},
                  {""type"":""ctabs"",""key"":""tabs"",""tabs"":[{""items"":[{""key"":""phone""}]}]}]"
            }
        };

        var helper = new AttributePolicyHelprer(new List<PSQueryPolicyRule> { action }, true);

        var fields = helper.ActionProperties[action.RuleId].FormFields;
        Assert.Equal(new[] { "Department", "Mail", "phone" }, fields.Select(f => f.Label));
        Assert.Equal(new[] { "dept", "mail", "phone" }, fields.Select(f => f.Id));
        Assert.True(fields[1].Readonly);
    }
}
