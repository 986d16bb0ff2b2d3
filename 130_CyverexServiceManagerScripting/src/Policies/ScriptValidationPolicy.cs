/*
 * Policy that parses the PowerShell body of a script entity before that entity is created or
 * updated, and throws when the parser reports syntax errors. Requests for other entity types pass
 * through untouched.
 */
using System;
using System.Linq;
using System.Management.Automation.Language;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Scripting.Policies;

public sealed class ScriptValidationPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType _scriptType;

    public ScriptValidationPolicy(log4net.ILog logger, ISchema schema) : base(logger, PolicyType.Budget,
        BuiltinPolicyId.ScriptValidationPolicy)
    {
        // The script type is looked up once at construction, and incoming requests are compared
        // against it by reference.
        _scriptType = schema.GetEntityType("cyverex.graph.script");
    }

    public override Task PreModifyAsync(ModifyRequest request)
    {
        if (request.EntityType == _scriptType)
        {
            // Only an UpdateEntityRequest carries an item to check here, so other modify requests
            // on scripts are not validated.
            if (request is UpdateEntityRequest r) ValidateScript(r.Item);
        }

        return Task.CompletedTask;
    }

    public override Task PreCreateAsync(CreateRequest request)
    {
        if (request.EntityType == _scriptType)
        {
            {
                ValidateScript(request.Item);
            }
        }

        return Task.CompletedTask;
    }

    private static void ValidateScript(Schema.Contracts.Models.GraphObject script)
    {
        // A null or empty body is never parsed and so always passes.
        var body = script.Get<string>("body");
        if (!string.IsNullOrEmpty(body))
        {
            Parser.ParseInput(body, out var tokens, out var errors);
            if (errors != null && errors.Any())
            {
                // All parse errors are joined into one exception message, one error per line.
                throw new Exception(string.Join("\n", errors.Select(x=>x.ToString())));
            }
        }
    }
}
