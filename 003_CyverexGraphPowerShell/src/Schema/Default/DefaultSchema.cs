/*
 * Loads the built-in beta and v1 schemas into a static map keyed by endpoint, compared ignoring
 * case, and looks schemas up by endpoint URI. Loading runs once, on the first call to GetSchema or
 * Initialize.
 */
namespace Cyverex.Graph.PowerShell.Schema.Default
{
    using Cyverex.Graph.Common.Diagnostics;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Default schema provider.
    /// </summary>
    internal static class DefaultSchema
    {
        private static readonly Dictionary<string, XmlSchemaCacheItem> items = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _sync = new();
        private static bool _inited;

        /// <summary>
        /// Initializes default schemas.
        /// </summary>
        internal static void Initialize()
        {
            if (!_inited)
            {
                // The flag is set only after both schemas are added, so the second check under the
                // lock keeps loading to a single run.
                lock (_sync)
                {
                    if (!_inited)
                    {
                        AddDefaultSchema(Resources.DefaultBetaSchema);
                        AddDefaultSchema(Resources.Defaultv1Schema);

                        _inited = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the default schema for api endpoint.
        /// </summary>
        internal static XmlSchemaCacheItem GetSchema(Uri endpoint)
        {
            Initialize();

            // Matching uses the Uri's string form, which must equal the stored Endpoint text apart
            // from case; a trailing slash on only one side returns null.
            items.TryGetValue(endpoint.ToString(), out XmlSchemaCacheItem? item);

            return item;
        }

        private static void AddDefaultSchema(string schema)
        {
            try
            {
                var item = XmlSchemaCacheItem.FromXml(schema);

                // A schema missing its data or endpoint is skipped silently, while parse failures
                // are logged and skipped.
                if (item == null || item.Data == null || item.Endpoint == null)
                    return;

                items[item.Endpoint] = item;
            }
            catch (Exception ex)
            {
                Log.TraceWarning("AddDefaultSchema: {0}", ex);
            }
        }
    }
}
