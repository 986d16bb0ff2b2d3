/*
 * Holds the session state that cmdlets share: the current graph environment, the connection, and a
 * cache of schemas keyed by endpoint. GetSchema serves from the cache and, on a miss, loads
 * through CGraphSchemaLoader using whatever environment and connection are set at that moment.
 * Clear drops all of this, along with the base-type cache in EdmTypeSemanticsUtils.
 */
using System;
using System.Collections.Generic;
using Cyverex.Graph.Client.Utils;
using Cyverex.Graph.Common.Environment;
using Cyverex.Graph.PowerShell.Connections;
using Cyverex.Graph.PowerShell.Schema;

namespace Cyverex.Graph.PowerShell
{
    internal sealed class CGraphContext
    {
        /// <summary>
        /// Keys are the Endpoint each schema reports, not necessarily the Uri a caller asked for.
        /// </summary>
        private readonly Dictionary<Uri, CGraphSchema> schemaCache = new Dictionary<Uri, CGraphSchema>();

        private CGraphContext()
        {
        }

        internal Common.Environment.GraphEnvironment GraphEnvironment { get; set; }
        internal IGraphConnection GraphConnection { get; set; }

        /// <summary>
        /// Shared instance that the process uses by default; CreateNew gives a separate context
        /// with its own empty cache.
        /// </summary>
        internal static CGraphContext Current { get; } = new CGraphContext();

        internal static CGraphContext CreateNew()
        {
            return new CGraphContext();
        }

        internal CGraphSchema GetSchema(Uri endpoint)
        {
            this.schemaCache.TryGetValue(endpoint, out var schema);
            // A null result is never cached, so a failed load is retried on every call.
            if (schema == null)
            {
                schema = CGraphSchemaLoader.Instance.LoadCGraphSchema(this.GraphEnvironment, this.GraphConnection, endpoint, false, null);
                if (schema != null)
                {
                    // Stored under schema.Endpoint, so a later lookup hits only if that equals the
                    // requested Uri.
                    this.schemaCache[schema.Endpoint] = schema;
                }
            }

            return schema;
        }

        internal void SetSchema(CGraphSchema cGraphSchema)
        {
            this.schemaCache[cGraphSchema.Endpoint] = cGraphSchema;
        }

        internal void Clear()
        {
            this.GraphEnvironment = null;
            this.GraphConnection = null;
            this.schemaCache.Clear();
            EdmTypeSemanticsUtils.ClearBaseTypeCache();
        }

        internal bool IsConnected
        {
            get
            {
                // Both must be set; setting only one still counts as disconnected.
                return this.GraphEnvironment != null && this.GraphConnection != null;
            }
        }
    }
}
