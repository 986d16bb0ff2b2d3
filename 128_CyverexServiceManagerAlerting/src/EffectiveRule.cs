/*
 * Holds one alert rule's settings as internal properties: its filter text and the names in that
 * filter, its alert rule props, its target request path, its query options and nested types, and
 * flags for runtime filtering and synchronous handling.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Microsoft.OData.Edm;
using MoreLinq.Extensions;

namespace Cyverex.ServiceManager.Alerting
{
    public class EffectiveRule
    {
        internal string Id { get; set; }

        internal string Name { get; set; }

        internal string Filter { get; set; }

        internal string Path { get; set; }

        internal alertRule Props { get; set; }

        internal IRequestPath TargetPath { get; set; }

        /// <summary>
        /// Read from TargetPath on every access, so TargetPath must be set first or this throws a
        /// NullReferenceException.
        /// </summary>
        internal IEdmEntityType TargetType => TargetPath.EntityType;

        internal IEnumerable<string> FilterProps { get; set; }

        internal IQueryOptions QueryOptions { get; set; }

        internal bool RuntimeFilterSupported { get; set; }

        internal List<FilterPropValue> NestedTypes { get; set; }

        internal bool Synchronous { get; set; }

        /// <summary>
        /// String concatenation turns a null Name or Filter into empty text, so this never throws.
        /// </summary>
        public override string ToString()
        {
            return Name + " Filter: " + Filter;
        }
    }
}
