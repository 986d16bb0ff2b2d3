/*
 * Builds the OData schema for a Graph endpoint by trying three sources in order: a local cache
 * file, the endpoint's $metadata document, and a built-in default schema. The result is wrapped in
 * a CGraphSchema, which is registered on a new CGraphContext. The singleton reads type-mapping
 * rules from an embedded resource, and optional custom annotations from a file beside the
 * assembly, only once; both are applied to the schemas it builds. A schema fetched over HTTP is
 * written back to the cache, and in environments flagged as MS it is enriched with schema
 * extensions and application extension properties fetched over the same connection. Extension
 * failures are logged and skipped, but failing to obtain any schema throws.
 */
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Common.Environment;
using Cyverex.Graph.Common.Utils;
using Cyverex.Graph.Client;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Client.OData.Schema.Annotations.Xml;
using Cyverex.Graph.Client.OData.Schema.Extensions;
using Cyverex.Graph.PowerShell.Cmdlets;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Connections;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Cyverex.Graph.PowerShell.Requests;
using Cyverex.Graph.PowerShell.Schema.Default;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Cyverex.Graph.PowerShell.Schema
{
    public sealed class CGraphSchemaLoader
    {
        /// <summary>
        /// Raised after the built-in default schema has replaced a live one. The argument is the
        /// error from the URL load, or null if that load returned nothing without throwing. Any
        /// exception thrown by a handler is swallowed.
        /// </summary>
        public static Action<Exception> DefaultSchemaLoaded;

        /// <summary>
        /// Passed to the cache, where it is hashed into every cache file name, so changing it
        /// leaves files written under the old value unread.
        /// </summary>
        private const string SchemaFileVersion = "2.1";
        private static readonly object sync = new object();

        private static CGraphSchemaLoader instance;
        /// <summary>
        /// Null when CustomAnnotations.xml is missing or cannot be read or parsed;
        /// GetCustomAnnotations then yields null for every endpoint.
        /// </summary>
        private XmlCustomAnnotationCollection customAnnotations;
        /// <summary>
        /// Deserialized once from the embedded type-mapping resource; its DefaultTypeKey and
        /// Entities are applied to each CGraphSchema built here.
        /// </summary>
        private EntityMappingSchema entityMappingSchema;

        private CGraphSchemaLoader()
        {
        }

        public static CGraphSchemaLoader Instance
        {
            get
            {
                // The outer null test avoids taking the lock once the instance exists; the inner
                // test stops a second thread that also saw null from loading the mapping and
                // annotations again.
                if (instance == null)
                {
                    lock (sync)
                    {
                        if (instance == null)
                        {
                            instance = new CGraphSchemaLoader
                            {
                                entityMappingSchema = LoadMsTypeMapping(),
                                customAnnotations = LoadCustomAnnotationsFromFile()
                            };
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Yields null when there is no current context or the context returns no schema for the
        /// endpoint.
        /// </summary>
        public ODataSchema GetODataSchema(Uri endpoint) => CGraphContext.Current?.GetSchema(endpoint)?.ODataSchema;

        /// <summary>
        /// Resolves the endpoint from the environment and the optional version suffix, then defers
        /// to the Uri overload.
        /// </summary>
        internal CGraphSchema LoadCGraphSchema(GraphEnvironment graphEnvironment, IGraphConnection connection, bool forceReload, string[] appExtODataPath, string versionSuffix = null)
        {
            ExceptionHelper.CheckArgumentNotNull(graphEnvironment, nameof(graphEnvironment));
            ExceptionHelper.CheckArgumentNotNull(connection, nameof(connection));

            var versionEndpoint = graphEnvironment.VersionEndpoint(versionSuffix);

            return LoadCGraphSchema(graphEnvironment, connection, versionEndpoint, forceReload, appExtODataPath);
        }

        internal CGraphSchema LoadCGraphSchema(GraphEnvironment graphEnvironment, IGraphConnection connection, Uri endpoint, bool forceReload, string[] appExtODataPath)
        {
            ExceptionHelper.CheckArgumentNotNull(graphEnvironment, nameof(graphEnvironment));
            ExceptionHelper.CheckArgumentNotNull(connection, nameof(connection));

            // The cache rebuilds schemas through BuildSchemaFromString, so cached and default
            // schemas receive the same annotations and extension merge.
            var cache = new SchemaCacheFile(SchemaFileVersion, GlobalConfiguration.SchemaCacheValidityThreshold, BuildSchemaFromString);
            // forceReload skips only the cache read; a schema fetched afterwards is still saved to
            // the cache.
            ODataSchema odataSchema = forceReload ? null : cache.LoadSchema(endpoint);

            // A new context is created on every call, and it must hold the connection and
            // environment before LoadSchemaFromUrl and the extension loaders read them.
            var cGraphContext = CGraphContext.CreateNew();
            cGraphContext.GraphConnection = connection;
            cGraphContext.GraphEnvironment = graphEnvironment;

            CGraphSchema result;

            if (odataSchema == null)
            {
                Exception defaultSchemaLoadError = null;

                try
                {
                    // Besides returning the schema, this registers a CGraphSchema of its own on
                    // the context, because the MS extension query needs it; a replacement
                    // CGraphSchema is built further down.
                    odataSchema = LoadSchemaFromUrl(endpoint, cGraphContext);

                    if (odataSchema != null)
                    {
                        // Only a schema fetched from the endpoint is saved on this path; cached
                        // and default schemas are never written back here.
                        cache.SaveSchema(endpoint, odataSchema);
                    }
                }
                catch (Exception loadSchemaError)
                {
                    Log.TraceError($"Failed while loading schema from {endpoint}. Error: {loadSchemaError}");
                    defaultSchemaLoadError = loadSchemaError;
                }

                // The fallback is reached both when the URL load threw and when it returned null.
                if (odataSchema == null)
                {
                    try
                    {
                        odataSchema = LoadDefaultSchema(endpoint);
                        Log.TraceWarning("Default schema loaded.");

                        try
                        {
                            DefaultSchemaLoaded?.Invoke(defaultSchemaLoadError);
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.TraceError($"Failed while loading default schema from {endpoint}. Error: {exc}");

                        // Keeps the first failure, so when both loads throw, the URL error is the
                        // one surfaced.
                        if (defaultSchemaLoadError == null)
                        {
                            defaultSchemaLoadError = exc;
                        }
                    }
                }

                if (odataSchema == null)
                {
                    // If both loads returned null without throwing, there is no error to rethrow,
                    // and a bare InvalidOperationException is thrown instead.
                    if (defaultSchemaLoadError != null)
                    {
                        throw defaultSchemaLoadError;
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
            }

            result = new CGraphSchema(odataSchema, endpoint);
            // A cache hit never runs LoadSchemaFromUrl, so this is the only place where a cached
            // schema gets its type mapping and its registration on the context.
            result.SetTypeMapping(entityMappingSchema?.DefaultTypeKey, entityMappingSchema?.Entities);
            cGraphContext.SetSchema(result);

            // Extensions are merged into the same ODataSchema object that result wraps, after the
            // context already holds result, because the extension requests are built from that
            // context.
            if (graphEnvironment.IsMsEnvironment)
            {
                LoadAzureAdExtensions(odataSchema, endpoint, cGraphContext, appExtODataPath);
            }

            return result;
        }

        /// <summary>
        /// A malformed embedded resource makes the serializer throw, and the exception escapes from
        /// the Instance getter.
        /// </summary>
        private static EntityMappingSchema LoadMsTypeMapping()
        {
            var serializer = new XmlSerializer(typeof(EntityMappingSchema));
            EntityMappingSchema result;
            using (var reader = new StringReader(Resources.CGraphTypeMappingRules))
            {
                result = (EntityMappingSchema)serializer.Deserialize(reader);
            }
            return result;
        }

        /// <summary>
        ///     Loads custom annotations that inject additional EDM metadata onto standard EDM schemas from MS Graph.
        /// </summary>
        private static XmlCustomAnnotationCollection LoadCustomAnnotationsFromFile()
        {
            try
            {
                // The file is looked up in the executing assembly's directory; a missing file, or
                // any read or parse error, yields null rather than an exception.
                var executablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var annotationsFilePath = Path.Combine(executablePath, "CustomAnnotations.xml");

                if (File.Exists(annotationsFilePath))
                {
                    var annotationsContent = File.ReadAllText(annotationsFilePath);
                    var customAnnotations = XmlCustomAnnotationCollection.FromXml(annotationsContent);
                    return customAnnotations;
                }
            }
            catch (Exception e)
            {
                Log.TraceWarning("LoadCustomAnnotationsFromFile failed: {0}", e);
            }

            return null;
        }

        /// <summary>
        /// Shared builder for cached and default schema text: it applies the endpoint's custom
        /// annotations, then merges the stored schema extensions into the new schema.
        /// </summary>
        private ODataSchema BuildSchemaFromString(Uri endpoint, IEnumerable<MsGraphExtension> extensions, string edmx)
        {
            var endpointAnnotations = GetCustomAnnotations(endpoint);
            var schema = new ODataSchema(endpoint, edmx, endpointAnnotations, true);
            MergeMsExtenstions(schema, extensions);
            return schema;
        }

        /// <summary>
        /// Matches the group whose Endpoint equals endpoint.ToString(), ignoring case; an endpoint
        /// that differs only by a trailing slash does not match. Returns null when no annotations
        /// were loaded or no group matches.
        /// </summary>
        private XmlAnnotations[] GetCustomAnnotations(Uri endpoint) => customAnnotations?.AnnotationGroups?.FirstOrDefault(
                o => string.Equals(o.Endpoint, endpoint.ToString(), StringComparison.OrdinalIgnoreCase))?.Annotations;

        /// <summary>
        /// A failure partway through the loop is logged, and the remaining extensions are not
        /// merged.
        /// </summary>
        private void MergeMsExtenstions(ODataSchema schema, IEnumerable<MsGraphExtension> extensions)
        {
            try
            {
                var multiValuedAttributes = GlobalConfiguration.MsGraphAppExtensionsMultiValuedAttributes;

                foreach (var extension in extensions)
                {
                    schema.MergeMsExtension(extension, multiValuedAttributes);
                }
            }
            catch (Exception exc)
            {
                Log.TraceWarning($"Unable to merge schema extensions. Error: {exc}");
            }
        }

        private ODataSchema LoadSchemaFromUrl(Uri endpoint, CGraphContext cGraphContext)
        {
            var endpointAnnotations = GetCustomAnnotations(endpoint);
            // Fetches $metadata with the configured timeout and retry count, blocking on the async
            // call. Any exception from the fetch propagates to LoadCGraphSchema, which then falls
            // back to the default schema.
            var edmx = HttpClientHelper
                .GetStringAsync(endpoint.AppendPath("/$metadata"), HttpClientBuilderFactory.GetDefault(GlobalConfiguration.HttpClientTimeout, GlobalConfiguration.HttpClientRetryCount))
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            try
            {
                var odataSchema = new ODataSchema(endpoint, edmx, endpointAnnotations, true);
                // The schema must be on the context before LoadMsExtenstions runs, because the
                // builder context for the extension query is made from this context and its schema
                // is read there.
                var result = new CGraphSchema(odataSchema, endpoint);
                result.SetTypeMapping(entityMappingSchema.DefaultTypeKey, entityMappingSchema.Entities);
                cGraphContext.SetSchema(result);

                if (cGraphContext?.GraphEnvironment?.IsMsEnvironment ?? false)
                {
                    MergeMsExtenstions(odataSchema, LoadMsExtenstions(endpoint, cGraphContext));
                }

                return odataSchema;
            }
            finally
            {
                edmx = null;
            }
        }

        /// <summary>
        /// Uses the built-in schema text and extension list for the endpoint, substituting an empty
        /// list when no extensions are stored.
        /// </summary>
        private ODataSchema LoadDefaultSchema(Uri endpoint)
        {
            var data = DefaultSchema.GetSchema(endpoint);
            return BuildSchemaFromString(endpoint, data.Extensions ?? EmptyArray<MsGraphExtension>.Instance, data.Data);
        }

        /// <summary>
        /// Copies each queried schema extension into an MsGraphExtension with its id, description,
        /// status, owner, target types and name/type property pairs. Any failure, including a
        /// missing client, is logged and returns the items copied so far.
        /// </summary>
        private static List<MsGraphExtension> LoadMsExtenstions(Uri endpoint, CGraphContext cGraphContext)
        {
            var result = new List<MsGraphExtension>();

            try
            {
                var client = cGraphContext.GraphConnection
                    ?.GetClient(endpoint)
                    ?? throw new InvalidOperationException(Strings.ConnectionMustBeEstablishedError);
                var context = CmdletHelper.GetObjectBuilderContext(cGraphContext, endpoint);
                var extensions = SchemaExtensions.LoadExtensions(client, context);

                foreach (var item in extensions)
                {
                    var extension = new MsGraphExtension
                    {
                        Id = item.Id,
                        Description = item.Description,
                        Status = item.Status,
                        Owner = item.Owner
                    };

                    extension.TargetTypes.AddRange(item.TargetTypes);

                    extension.Properties.AddRange(
                        item.Properties.Select(
                            o => new MsGraphExtensionProperty
                            {
                                Name = o.CGraphProperties.Get<string>("name"),
                                Type = o.CGraphProperties.Get<string>("type")
                            }));

                    result.Add(extension);
                }
            }
            catch (Exception exc)
            {
                Log.TraceWarning($"Unable to load schema extensions. Error: {exc}");
            }

            return result;
        }

        /// <summary>
        /// Gathers OData paths from the configured defaults plus any paths the caller supplied,
        /// de-duplicated ignoring case, then loads extension properties from each path and merges
        /// them into the schema.
        /// </summary>
        private void LoadAzureAdExtensions(ODataSchema schema, Uri endpoint, CGraphContext cGraphContext, string[] appExtODataPath)
        {
            var odataPathCollection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in GlobalConfiguration.MsGraphDefaultAppExtensionsPathCollection)
            {
                if (!odataPathCollection.Contains(item))
                {
                    odataPathCollection.Add(item);
                }
            }

            if (appExtODataPath != null)
            {
                foreach (var item in appExtODataPath)
                {
                    if (!odataPathCollection.Contains(item))
                    {
                        odataPathCollection.Add(item);
                    }
                }
            }

            // Each path is queried separately; a failing path yields an empty list, so the other
            // paths still merge.
            foreach (var odataPath in odataPathCollection)
            {
                var appExtensions = LoadAppExtensions(endpoint, cGraphContext, odataPath);
                // Copies id, dataType, name and targetObjects from each resource; a missing
                // isSyncedFromOnPremises becomes false, and a missing targetObjects stays null.
                schema.MergeAADExtensions(
                    appExtensions.Select(
                        o => new AADExtensionProperty
                        {
                            Id = o.CGraphProperties.GetStringValue("id"),
                            DataType = o.CGraphProperties.GetStringValue("dataType"),
                            IsSyncedFromOnPremises = o.CGraphProperties.GetBoolValue("isSyncedFromOnPremises").GetValueOrDefault(),
                            Name = o.CGraphProperties.GetStringValue("name"),
                            TargetObjects = o.CGraphProperties.GetCollection<string[]>("targetObjects")?.ToList()
                        }), GlobalConfiguration.MsGraphAppExtensionsMultiValuedAttributes);
            }
        }

        /// <summary>
        /// Returns an empty list instead of throwing when no client is available or the query
        /// fails.
        /// </summary>
        private List<Resource> LoadAppExtensions(Uri endpoint, CGraphContext cGraphContext, string path)
        {
            try
            {
                var client = cGraphContext.GraphConnection
                    ?.GetClient(endpoint)
                    ?? throw new InvalidOperationException(Strings.ConnectionMustBeEstablishedError);

                var context = CmdletHelper.GetObjectBuilderContext(cGraphContext, endpoint);

                return SchemaExtensions.LoadAppExtensions(client, context, path);
            }
            catch (Exception exc)
            {
                Log.TraceWarning($"Unable to load schema app extensions. Error: {exc}");
            }

            return new List<Resource>();
        }
    }
}
