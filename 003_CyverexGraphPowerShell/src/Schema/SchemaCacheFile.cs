/*
 * Stores fetched schemas as XML files under the user's local application data folder, one file per
 * cache version and trailing-slash-trimmed endpoint, and rebuilds schemas from those files through
 * a builder delegate supplied by the caller. Each record holds the schema text, its schema
 * extensions, the endpoint, the version and a UTC creation time. Records older than the validity
 * period are ignored on read. Read and write failures are logged and reported as null or false
 * rather than thrown.
 */
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Common.Utils;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Client.OData.Schema.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Cyverex.Graph.PowerShell.Schema
{
    internal sealed class SchemaCacheFile
    {
        private readonly string _version;
        private readonly TimeSpan _validPeriod;
        private readonly Func<Uri, IEnumerable<MsGraphExtension>, string, ODataSchema> _schemaBuilder;

        /// <summary>
        /// validPeriod is added to each record's creation time to decide expiry; version and
        /// schemaBuilder must not be null.
        /// </summary>
        internal SchemaCacheFile(string version, TimeSpan validPeriod, Func<Uri, IEnumerable<MsGraphExtension>, string, ODataSchema> schemaBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(version, nameof(version));
            ExceptionHelper.CheckArgumentNotNull(schemaBuilder, nameof(schemaBuilder));
            _version = version;
            _validPeriod = validPeriod;
            _schemaBuilder = schemaBuilder;
        }

        internal ODataSchema LoadSchema(Uri endpoint)
        {
            ExceptionHelper.CheckArgumentNotNull(endpoint, nameof(endpoint));

            // Trimming the trailing slash makes an endpoint written with or without one map to the
            // same file.
            var dictUrl = endpoint.TrimTrailingSlash().ToString();
            var fName = GetFileName(dictUrl);

            return TryReadFromFile(endpoint, fName);
        }

        internal bool SaveSchema(Uri endpoint, ODataSchema schema)
        {
            ExceptionHelper.CheckArgumentNotNull(endpoint, nameof(endpoint));
            ExceptionHelper.CheckArgumentNotNull(schema, nameof(schema));

            // Default schemas are not written but still reported as saved, so only schemas fetched
            // from an endpoint reach disk.
            if (ODataSchema.IsDefault(schema))
            {
                return true;
            }

            var endpointTrim = endpoint.TrimTrailingSlash().ToString();
            var fName = GetFileName(endpointTrim);

            return SaveToFile(fName, endpointTrim, schema);
        }

        private ODataSchema TryReadFromFile(Uri endpoint, string fName)
        {
            string xml = null;
            XmlSchemaCacheItem cacheItem = null;

            try
            {
                // A missing file throws here and is logged by the catch, returning null just as an
                // empty, unparsable or expired record does.
                xml = File.ReadAllText(fName);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    return null;
                }
                cacheItem = XmlSchemaCacheItem.FromXml(xml);
                if (cacheItem == null || cacheItem.Data == null)
                {
                    return null;
                }

                // Created is converted to UTC before the period is added. With a one-day period, a
                // record created at 10:00 UTC is rejected once the time is past 10:00 UTC the next
                // day.
                if (DateTime.UtcNow > (cacheItem.Created.ToUniversalTime() + _validPeriod))
                {
                    Log.TraceWarning("ReadFromFile: Cached item expired. Created: {0} Valid period: {1}", cacheItem.Created.ToUniversalTime(), _validPeriod);
                    return null;
                }

                // The record's Data and Extensions are passed to the builder together with the
                // requested endpoint; a null extension list becomes empty.
                return _schemaBuilder(endpoint, cacheItem.Extensions ?? EmptyArray<MsGraphExtension>.Instance, cacheItem.Data);
            }
            catch (Exception exc)
            {
                Log.TraceWarning("ReadFromFile: {0}", exc);
            }
            finally
            {
                xml = null;
                cacheItem = null;
            }
            return null;
        }

        private bool SaveToFile(string fName, string endpoint, ODataSchema schema)
        {
            try
            {
                var data = schema.GetAsString();
                var extensions = schema.Extensions.ToArray();

                var cacheItem = new XmlSchemaCacheItem
                {
                    Created = DateTime.UtcNow,
                    Version = _version,
                    Endpoint = endpoint,
                    Data = data,
                    Extensions = extensions
                };
                // Creates the cache folder on first save; XmlWriter.Create overwrites any existing
                // file of the same name.
                Directory.CreateDirectory(Path.GetDirectoryName(fName));
                using (var writer = XmlWriter.Create(fName))
                {
                    cacheItem.ToXml(writer);
                }

                return true;
            }
            catch (Exception exc)
            {
                Log.TraceWarning("SaveToFile: {0}", exc);
            }

            return false;
        }

        private string GetFileName(string url)
        {
            // The version is part of the hashed identity, so a new version string produces new
            // file names and files from the old version are no longer read.
            var identity = _version + "_" + url;
            string name = null;

            // The hash bytes become an uppercase hex string with the dashes removed, used as the
            // file name with a .schema extension in a fixed subfolder.
            name = BitConverter.ToString(Cyverex.Graph.Common.Utils.MDCustom.ComputeHashInt(Encoding.UTF8.GetBytes(identity))).Replace("-", "");

            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localApp, @"Daltator\cGraph\" + name + ".schema");
        }
    }
}
