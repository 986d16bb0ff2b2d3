/*
 * Runs three storage maintenance actions when they target the component or storage settings entity
 * under one fixed key: granting database owner, granting sysadmin, and running a diagnostics
 * command. PreExecuteAsync matches the action name case-insensitively, reads its parameters from
 * the request, calls the security or diagnostics service, and then marks the request with this
 * policy's id as its handler. Requests that do not match pass through untouched.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Policies
{
    internal sealed class StorageActionsPolicy : Policy.Contracts.Policy
    {
        private readonly Microsoft.OData.Edm.IEdmEntityType componentSettingType;
        private readonly Microsoft.OData.Edm.IEdmEntityType storageSettingType;
        private readonly IDatabaseSecurityService databaseSecurityService;
        private readonly IDiagnosticsService diagnosticsService;

        public StorageActionsPolicy(ILog logger, ISchema schema, IDatabaseSecurityService databaseSecurityService, IDiagnosticsService diagnosticsService)
            : base(logger, PolicyType.Shared, BuiltinPolicyId.StorageActions)
        {
            this.componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
            this.storageSettingType = schema.GetEntityType("cyverex.graph.storageSettings");
            this.databaseSecurityService = databaseSecurityService;
            this.diagnosticsService = diagnosticsService;
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (this.IsStorageRequest(request))
            {
                if (request.Action.Equals("grantOwner", System.StringComparison.OrdinalIgnoreCase))
                {
                    var login = request.GetParameter<string>("login");
                    await this.databaseSecurityService.GrantOwnerAsync(login, null);

                    // The handler id is set only after the service call returns, so a grant that
                    // throws leaves the request unclaimed.
                    request.SetHandlerId(this.Id);
                }
                else if (request.Action.Equals("grantSysAdmin", System.StringComparison.OrdinalIgnoreCase))
                {
                    var login = request.GetParameter<string>("login");
                    await this.databaseSecurityService.GrantSysAdminAsync(login);

                    request.SetHandlerId(this.Id);
                }
                else if (request.Action.Equals("runDiagnostics", System.StringComparison.OrdinalIgnoreCase))
                {
                    var command = request.GetParameter<string>("command");
                    var timeout = request.GetParameter<int>("timeout");
                    var collectOutput = request.GetParameter<bool>("collectOutput");
                    var wait = request.GetParameter<bool>("wait");
                    var master = request.GetParameter<bool>("master");

                    // The argument order differs from the order the parameters were read: master
                    // comes before collectOutput and timeout. Any reordering must follow the
                    // service signature, and the trailing 1000 is a fixed value rather than a
                    // request parameter.
                    await this.diagnosticsService.RunCommandAsync(command, master, collectOutput, timeout, wait, 1000);

                    request.SetHandlerId(this.Id);
                }
            }
        }

        private bool IsStorageRequest(Request request)
        {
            // Both conditions must hold. The entity type is compared by reference with the types
            // resolved in the constructor, and the last path key must equal the fixed id string,
            // so settings objects with any other key are ignored.
            return (request.EntityType == this.componentSettingType || request.EntityType == this.storageSettingType) && request.Path.LastKey.IsIdEqual("094781F7-355B-4B95-8452-716CB95380B0");
        }
    }
}
