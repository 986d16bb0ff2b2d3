/*
 * Adjusts application and service principal payloads just before a restore sends them, so that
 * they agree with the live object. On update of an application it drops redirectUris when
 * redirectUriSettings is present, rewrites the old appId in identifierUris, and keeps
 * defaultRedirectUri and the web redirect URIs in step. On update of a service principal it
 * rewrites servicePrincipalNames and strips appId. Each step edits entityUpdate.ChangedProps in
 * place, and the order matters because UpdateDependentUris reads the web value that ExcludeProp
 * may already have trimmed.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup;

public class ApplicationPropHandler : IRestoreHandler
{
    private readonly ILog logger;
    /// <summary>
    /// Resolved once from the schema and compared by reference against each target's ObjectType; a
    /// target of any other type passes through unchanged.
    /// </summary>
    private readonly IEdmEntityType applicationType;
    private readonly IEdmEntityType servicePrincipalType;

    public ApplicationPropHandler(ISchema schema, ILog logger)
    {
        this.logger = logger;
        this.applicationType = schema.GetEntityType("microsoft.graph.application");
        this.servicePrincipalType = schema.GetEntityType("microsoft.graph.servicePrincipal");
    }

    public Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        if (target.ObjectType == applicationType)
        {
            // Runs before UpdateDependentUris so that the web value that method reads no longer
            // carries both redirect forms.
            ExcludeProp(entityUpdate);
            UpdateAppIdInCollection("identifierUris", target, entityUpdate);
            UpdateDependentUris(target, entityUpdate);
        }
        else if (target.ObjectType == servicePrincipalType)
        {
            UpdateAppIdInCollection("servicePrincipalNames", target, entityUpdate);
            // The service principal update is sent without appId, even when the restored value
            // differs.
            entityUpdate.RemoveValue("appId");
        }

        return Task.CompletedTask;
    }

    public Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        // On create only the redirect exclusion applies; no appId or redirect URI rewriting is
        // done.
        if (target.ObjectType == applicationType)
        {
            ExcludeProp(entityUpdate);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Redirect URIs are exclusive. Setting redirectUri does not rewrite redirectUriSettings. They cannot be sent together.
    /// </summary>
    private void ExcludeProp(EntityUpdate entityUpdate)
    {
        var web = entityUpdate.ChangedProps.Get<GraphObject>("web");
        // Only when redirectUriSettings is set is redirectUris dropped, and the edited web object
        // is then written back into the changes.
        if (web != null && web.IsValueSet("redirectUriSettings"))
        {
            web.Remove("redirectUris");
            entityUpdate.ChangedProps.Set("web", web);
        }
        
    }

    /// <summary>
    /// Replace appId in values with {appId} syntax
    /// </summary>
    /// <param name="collectionPropertyName">Possible propNames: "identifierUris", "servicePrincipalNames"</param>
    private void UpdateAppIdInCollection(string collectionPropertyName, UpdateTarget target, EntityUpdate entityUpdate)
    {
        var last_state_appId = target.LastState.Get<string>("appId");
        var live_object_appId = target.LiveObject.Get<string>("appId");

        // If both appIds match, the collection is left as it is.
        if (live_object_appId != last_state_appId)
        {
            // Only a string[] value is handled; the array is edited in place and then set back
            // into the changes.
            if (entityUpdate.ChangedProps.Get(collectionPropertyName) is string[] entityUpdatePropValue)
            {
                for (int i = 0; i < entityUpdatePropValue.Length; i++)
                {
                    if (entityUpdatePropValue[i] != null && !string.IsNullOrEmpty(last_state_appId) && entityUpdatePropValue[i].Contains(last_state_appId))
                    {
                        var oldValue = entityUpdatePropValue[i];
                        entityUpdatePropValue[i] = oldValue.Replace(last_state_appId, live_object_appId);
                        logger.Debug($"Updated {collectionPropertyName} item[{i}]: {oldValue} -> {entityUpdatePropValue[i]}");
                    }
                    else
                    {
                        var oldValue = entityUpdatePropValue[i];
                        // If the item does not contain the old appId, or that appId is empty, any
                        // GUID in the item is replaced with the live appId instead.
                        entityUpdatePropValue[i] = ReplaceGuid(entityUpdatePropValue[i], live_object_appId);
                        if (oldValue != entityUpdatePropValue[i])
                        {
                            logger.Debug($"Updated with Regex {collectionPropertyName} item[{i}]: {oldValue} -> {entityUpdatePropValue[i]}");
                        }
                    }
                }

                entityUpdate.ChangedProps.Set(collectionPropertyName, entityUpdatePropValue);
            }
        }
    }

    /// <summary>
    /// RedirectUris are shared property in backup object for both RedirectUriSettings and defaultRedirectUri. Backup collects value from defaultRedirectUri
    /// and update the values of bother source objects. Changed props with defaultRedirectUri are processed and changed to RedirectUriSettinges with new proper
    /// values. Changed props with RedirectUriSettings does not have defaultRedirectUri included. Single value is chosen from RedirectUriSettings collection
    /// and set as defaultRedirectUri.
    /// </summary>
    private void UpdateDependentUris(UpdateTarget target, EntityUpdate entityUpdate)
    {
        // Compares URIs without regard to case.
        static bool ContainsUri(IEnumerable<string> arrayUris, string uri) => arrayUris.Contains(uri, StringComparer.OrdinalIgnoreCase);


        var propValue_Web = entityUpdate.ChangedProps.Get("web") as GraphObject;
        var propValue_defaultRedirectUri = entityUpdate.ChangedProps.Get<string>("defaultRedirectUri");
        var live_defaultRedirectUri = target.LiveObject.Get<string>("defaultRedirectUri");

        // Here only redirectUriSettings may have changed; a default is derived from it when the
        // live default no longer appears among the new setting URIs.
        if (propValue_defaultRedirectUri == null) // Web.RedirectUriSettings  changed items only
        {
            if (propValue_Web != null && propValue_Web.Get("redirectUriSettings") is GraphObject[] RedirectUriSettingsValue)
            {
                if (!ContainsUri(RedirectUriSettingsValue.Select(a => a.Get<string>("uri")), live_defaultRedirectUri))
                {
                    // The first setting's uri becomes the default; an empty settings array yields
                    // null, which preserveNulls writes as an explicit null.
                    propValue_defaultRedirectUri = RedirectUriSettingsValue.Select(a => a.Get<string>("uri")).FirstOrDefault();
                    logger.Debug($"Add ChangedProps DefaultRedirectUri: {propValue_defaultRedirectUri}");
                    entityUpdate.ChangedProps.Set("defaultRedirectUri", propValue_defaultRedirectUri, preserveNulls: true);
                }
            }
        }
        else // defaultRedirectUri  changed items only
        {
            if (propValue_Web == null) // .RedirectUris changed items only
            {
                var live_Web = target.LiveObject.Get("web") as GraphObject;
                // Falls back to an empty array when the live web has no redirectUris, and is null
                // only when the live object has no web value.
                var propValue_RedirectUrisOriginal = live_Web?.Get<string[]>("redirectUris", Array.Empty<string>());
                if (propValue_RedirectUrisOriginal != null)
                {
                    // If the default was explicitly cleared, the live web is sent with an empty
                    // redirectUris list.
                    if (entityUpdate.ChangedProps.IsValueSet("defaultRedirectUri") && string.IsNullOrEmpty(propValue_defaultRedirectUri))
                    {
                        live_Web.Set("redirectUris", Array.Empty<string>());
                        live_Web.Remove("redirectUriSettings");
                        logger.Debug($"Set ChangedProps empty Web.RedirectUri");
                        entityUpdate.ChangedProps.Set("web", live_Web);
                    }
                    else
                    {
                        // If the new default is already listed, web is left untouched.
                        if (!ContainsUri(propValue_RedirectUrisOriginal, propValue_defaultRedirectUri))
                        {
                            var mergedUris = (new string[] { propValue_defaultRedirectUri }).Concat(propValue_RedirectUrisOriginal.Where(a => !a.Equals(live_defaultRedirectUri, StringComparison.OrdinalIgnoreCase))).ToArray();
                            live_Web.Set("redirectUris", mergedUris);
                            live_Web.Remove("redirectUriSettings");

                            logger.Debug($"Add DefaultRedirectUri '{propValue_defaultRedirectUri}' to ChangedProps Web.RedirectUri");

                            entityUpdate.ChangedProps.Set("web", live_Web);
                        }
                    }
                }

            }
        }

    }

    /// <summary>
    /// Find any GUIDs in uri string (api may be present at beginning, replace GUID with given value)
    /// </summary>
    public static string ReplaceGuid(string value, string newGuid) => Regex.Replace(value, @"(api://)?([0-9A-F]{8}[-]?(?:[0-9A-F]{4}[-]?){3}[0-9A-F]{12})", "${1}" + newGuid, RegexOptions.IgnoreCase);
}
