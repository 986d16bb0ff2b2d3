/*
 * Limits object comparison for the given entity type and its subtypes to the listed properties;
 * every change is accepted, and other types are left unfiltered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Provider.Services;

public sealed class TemplateFilter : IComparatorFilter
{
    private readonly IEdmEntityType type;
    private readonly HashSet<string> comparableProps;

    public TemplateFilter(IEdmEntityType type, IEnumerable<string> comparableProps)
    {
        this.type = type;
        // Names match case-insensitively, so "Name" in the list keeps "name" compared.
        this.comparableProps = comparableProps.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public ChangeFilterResult CheckChange(IEdmStructuredType objectType, GraphChange change, string path, bool collectionItem) =>
        ChangeFilterResult.Accepted;

    /// <summary>
    /// A null type or empty name is ignored; e.g. with list {"Name"}, "Id" on a derived type is
    /// ignored, but on an unrelated type it is not.
    /// </summary>
    public bool IsIgnoredProperty(IEdmStructuredType objectType, string propertyName) =>
        objectType == null || propertyName.IsEmpty() ||
        (
            objectType.IsOrInheritsFrom(type) && !comparableProps.Contains(propertyName)
        );
}
