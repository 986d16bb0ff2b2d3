/*
 * After a get of a service setting by an external request, removes the setting's value from the
 * response when that value is a protected setting. Internal requests and other entity types pass
 * through unchanged.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Configuration
{
    /// <summary>
    /// This policy strips the value in protected settings when they are accessed externally
    /// </summary>
    sealed class SettingsPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType settingType;

        public SettingsPolicy(ILog logger, ISchema schema)
            : base(logger, PolicyType.Action, BuiltinPolicyId.Settings)
        {
            settingType = schema.GetEntityType("cyverex.graph.serviceSetting");
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            // The entity type is compared by reference against the type resolved in the
            // constructor.
            if (request.IsExternal && request.EntityType == this.settingType)
            {
                var item = request.GetResponse().Item;
                // A missing value or a value that is not a GraphObject leaves the response
                // untouched.
                if (item.Get("value") is not GraphObject value)
                {
                    return Task.CompletedTask;
                }

                var type = value.GetObjectType();
                // Matches either the typed model class or an object whose type name equals the
                // protected type, ignoring case.
                if (value is protectedSettingValue || StringComparer.OrdinalIgnoreCase.Equals(type, "cyverex.graph.protectedSettingValue"))
                {
                    item.Remove("value");
                }
            }

            return Task.CompletedTask;
        }
    }
}
