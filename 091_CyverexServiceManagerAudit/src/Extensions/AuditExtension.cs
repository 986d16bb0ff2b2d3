/*
 * Helpers that turn audit data into the service's own models: an activity initiator becomes an
 * Initiator, a correlation matcher is picked from settings by name, and collection results are
 * flattened into error arrays. Errors are de-duplicated by message twice, once inside each result
 * and again across all results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit.Extensions;

internal static class AuditExtension
{
    public static Initiator Convert(this ActivityInitiator initiator)
    {
        var source = new Initiator();
        // A user initiator takes precedence; the application fields are used only when User is
        // null.
        if (initiator.User != null)
        {
            source.Id = initiator.User.Id;
            source.Type = "microsoft.graph.user";
            source.Name = initiator.User.UserPrincipalName ?? initiator.User.DisplayName;
        }
        else
        {
            source.Id = initiator.App.AppId ?? initiator.App.ServicePrincipalId;
            source.Name = initiator.App.DisplayName ?? initiator.App.ServicePrincipalName;
            source.Type = "microsoft.graph.servicePrincipal";
        }

        return source;
    }

    public static MatcherSettings GetMatcherSettings(this AuditSettings? settings, string name)
    {
        // Names match ignoring case and the first match wins; a null settings object, a null
        // Correlation list or no match all give a new default MatcherSettings.
        MatcherSettings value = settings?.Correlation?.FirstOrDefault(a =>
                                    name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)) ??
                                new MatcherSettings();
        return value;
    }

    public static executionError[]? GetErrors(this IEnumerable<CollectionResult> results)
    {
        IEnumerable<executionError>? errors =
            results.SelectMany(a => a.GetErrors()).DistinctBy(a => a.message);

        // An empty sequence yields null rather than an empty array.
        return errors?.Any() == true ? errors.ToArray() : null;
    }

    public static IEnumerable<executionError> GetErrors(this CollectionResult result)
    {
        IEnumerable<Exception> warnings = result.Warnings;
        if (result.Error != null)
        {
            // The error goes after the warnings, so if it repeats a warning's message, DistinctBy
            // keeps the warning.
            warnings = warnings.Append(result.Error);
        }

        return warnings.DistinctBy(a => a.Message).Select(a => a.ToExecutionError());
    }
}
