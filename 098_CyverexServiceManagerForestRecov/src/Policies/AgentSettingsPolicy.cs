/*
 * Before an update to an agent entity is applied, the policy checks whether it carries agent
 * settings. If it does, it builds an agentSettings object and queues an updateAgentSettingsCommand
 * task for that agent through the agent task service. It then drops an empty secrets array from
 * the update. Only PreModifyAsync is overridden, and the agent entity type it matches against is
 * resolved once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Policy.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ForestRecovery.Policies
{
    public class AgentSettingsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Matched with == in IsAgentRequest, so only requests whose entity type is this exact type
        /// count; derived types do not.
        /// </summary>
        private readonly IEdmEntityType _agentType;
        private readonly IRequestService _requestService;
        private readonly IAgentTaskService _agentTaskService;

        public AgentSettingsPolicy(ILog logger, ISchema schema, IRequestService requestService, IAgentTaskService agentTaskService) : base(logger, PolicyType.SchemaExtension, BuiltinPolicyId.AgentSettings)
        {
            _agentType = schema.GetEntityType("cyverex.graph.agent");
            _requestService = requestService;
            _agentTaskService = agentTaskService;
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (IsAgentRequest(request) && request is UpdateEntityRequest update)
            {
                // If any of these properties is set on the update, the whole item is cloned into
                // an agentSettings object, including properties that are not listed here.
                var settingNames = new[] {nameof(agentSettings.disabled), nameof(agentSettings.loggingSettings), nameof(agentSettings.restoreSettings), nameof(agentSettings.miscSettings), nameof(agentSettings.backupSettings) };
                agentSettings settings;
                if (update.Item.IsAnySet(settingNames))
                {
                    settings = update.Item.Clone<agentSettings>();
                }
                else if (update.Item.IsObjectType("cyverex.graph.agentLoggingSettings"))
                {
                    // When none of the names above is set but the item is itself an
                    // agentLoggingSettings object, it becomes the loggingSettings of an otherwise
                    // empty agentSettings.
                    settings = new agentSettings();
                    settings.loggingSettings = update.Item.ToDerivedType<agentLoggingSettings>();
                }
                else
                {
                    // Any other agent update produces no command and passes through unchanged.
                    settings = null;
                }

                if (settings is not null)
                {
                    var command = new updateAgentSettingsCommand { AgentSettings = settings };
                    // The task is queued before the entity update itself is applied, with a
                    // freshly generated GUID string as its second argument each time.
                    await _agentTaskService.CreateAsync(update.EntityId, Guid.NewGuid().ToString(), command);

                    //The agent settings schema doesn't include the 'secrets' property and that's why preventing from ciammand removing the password
                    if (update.Item.IsNotNullValue(nameof(agent.secrets)) && !update.Item.Get<object[]>(nameof(agent.secrets)).Any())
                    {
                        // The array is removed only when it is present, non-null and empty; a
                        // non-empty secrets array stays in the update.
                        update.Item.Remove(nameof(agent.secrets));
                    }
                }
            }
        }

        private bool IsAgentRequest(Request request)
        {
            return request.EntityType == _agentType;
        }
    }
}
