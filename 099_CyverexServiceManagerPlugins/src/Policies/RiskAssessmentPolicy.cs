/*
 * Schema policy for riskAssessmentSettings that starts rule updates and repairs an update state
 * left "running" for too long. PreExecuteAsync marks the state running and asks the plugin monitor
 * to check for updates. On reads, PreGetAsync adds the timestamp attributes so that PostGetAsync
 * can measure how long the state has been running and reset it to idle after the threshold. Every
 * modification of the settings triggers a reload.
 */
using Cyverex.Plugins.Common;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Plugins.Policies;

internal sealed class RiskAssessmentPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType _riskAssessmentSettingsType;
    private readonly IWellknownPlugins _plugins;        
    private readonly IRequestService _requestService;
    private readonly IRiskAssessmentSettingsService _riskAssessmentSettings;

    /// <summary>
    /// How long updateState may stay running, measured from lastModifiedDateTime, before a read
    /// resets it to idle.
    /// </summary>
    private TimeSpan _threshold = TimeSpan.FromMinutes(5);

    public RiskAssessmentPolicy(
        ILog logger, 
        ISchema schema, 
        IRequestService requestService,
        IRiskAssessmentSettingsService riskAssessmentSettings,
        IWellknownPlugins plugins) : base(logger, PolicyType.Schema, BuiltinPolicyId.RiskAssessment)
    {
        _riskAssessmentSettingsType = schema.GetEntityType("cyverex.graph.riskAssessmentSettings");
        _requestService = requestService;
        _plugins = plugins;
        _riskAssessmentSettings = riskAssessmentSettings;
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        // Compares the type by reference only, so derived types do not match. The timestamps are
        // added only when updateState is explicitly selected.
        if (request.EntityType == _riskAssessmentSettingsType && request.Attributes.IsSelected("updateState"))
        {            
            request.Attributes.AddSelected("lastCheckUpdateTime");
            request.Attributes.AddSelected("lastModifiedDateTime");
        }

        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if(request.EntityType == _riskAssessmentSettingsType && request.Attributes.IsSelectedOrDefault("updateState"))
        {
            var item = ((EntityRequestResponse)request.GetResponse()).Item;
            // An absent state reads as none, which never triggers the reset.
            var state = item.Get("updateState", executionState.none);
            if (state == executionState.running)
            {
                // A missing timestamp reads as MinValue, so a running state without one is always
                // treated as timed out.
                var lastModifiedDateTime = item.Get("lastModifiedDateTime", DateTime.MinValue);

                // Example: last modified at 10:00 UTC and read at 10:06 UTC gives 6 minutes, which
                // exceeds 5, so the state is set to idle. The response already built still carries
                // running.
                if (DateTime.UtcNow.Subtract(lastModifiedDateTime) > _threshold)
                {
                    this.logger.Warn($"Timeout reached trying to update threat detection rules. Check network connectivity.");
                    await _riskAssessmentSettings.UpdateStateAsync(executionState.idle);
                }
            }
        }        
    }

    public override Task PostModifyAsync(ModifyRequest request)
    {
        var task = Task.CompletedTask;

        // Every kind of modification to the settings type triggers a reload, whichever attributes
        // changed.
        if (request.EntityType == _riskAssessmentSettingsType)
        {
            // Reload new rules
            task = _riskAssessmentSettings.ReloadAsync();            
        }

        return task;
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (request.EntityType != _riskAssessmentSettingsType)
        {
            return;
        }

        if (request.Action.Equals("updateRiskAssessment", StringComparison.OrdinalIgnoreCase))
        {
            // The state is set to running before the check is requested, so a read during the
            // check sees it, and the timeout above can clear it if the check stalls.
            await _riskAssessmentSettings.UpdateStateAsync(executionState.running);

            var monitor = _plugins.Monitor;
            if(monitor != null)
            {
                await monitor.CheckUpdateAsync();                
            }

            request.SetHandlerId(Id);
        }
    }
}
