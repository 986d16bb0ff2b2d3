/*
 * Pairs an OData schema with the endpoint it came from, and keeps a map from graph type names to
 * resource type names that ignores case. SetTypeMapping replaces the whole map and records which
 * key to use as the fallback. MapGraphTypeToResourceType looks up the exact type first and then
 * the fallback entry. It returns null when neither exists.
 */
using System;
using System.Collections.Generic;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Misc;

namespace Cyverex.Graph.PowerShell.Schema
{
    internal sealed class CGraphSchema
    {
        private readonly Dictionary<string, string> typeMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names a key in typeMapping that serves as the fallback; it is not a type itself.
        /// </summary>
        private string defaultTypeKey = string.Empty;

        public CGraphSchema(ODataSchema schema, Uri endpoint)
        {
            ExceptionHelper.CheckArgumentNotNull(schema, "schema");
            ExceptionHelper.CheckArgumentNotNull(endpoint, "endpoint");

            this.ODataSchema = schema;
            this.Endpoint = endpoint;
        }

        public Uri Endpoint { get; private set; }
        public ODataSchema ODataSchema { get; private set; }

        internal string MapGraphTypeToResourceType(string graphType)
        {
            ExceptionHelper.CheckArgumentNotNull(graphType, "graphType");

            string targetType;

            if (!this.typeMapping.TryGetValue(graphType, out targetType))
            {
                // Falls back to the entry stored under the default key; if there is none,
                // targetType stays null.
                this.typeMapping.TryGetValue(this.defaultTypeKey, out targetType);
            }

            return targetType;
        }

        internal void SetTypeMapping(string defaultType, IList<EntityMappingEntry> entries)
        {
            // Null is replaced so the fallback TryGetValue never gets a null key, which Dictionary
            // rejects with ArgumentNullException.
            this.defaultTypeKey = defaultType ?? string.Empty;
            // Clearing first means that mappings from an earlier call do not survive.
            this.typeMapping.Clear();

            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    // Later entries overwrite earlier ones, and because keys ignore case, "User"
                    // and "user" count as the same source type.
                    this.typeMapping[entry.SourceType] = entry.TargetType;
                }
            }
        }
    }
}
