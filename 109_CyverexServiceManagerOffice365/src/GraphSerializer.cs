/*
 * Implements the Graph SDK ISerializer with Newtonsoft.Json, using separate settings for writing
 * (GraphObjectWriteConverter, member errors swallowed) and reading (GraphObjectConverter, errors
 * raised). Deserialization failures are logged and rethrown. The exception is stream payloads read
 * as ErrorResponse, which are turned into an UnexpectedGraphError holding the raw body so that
 * non-JSON error bodies still reach the caller. Serialization returns streams as their text and
 * strings unchanged.
 */
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using log4net;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.Office365
{
    public class GraphSerializer : Microsoft.Graph.ISerializer
    {
        private readonly JsonSerializerSettings writeSettings;
        private readonly JsonSerializerSettings readSettings;
        private readonly ILog logger;

        public GraphSerializer(ILog logger)
        {
            this.logger = logger;
            writeSettings = new JsonSerializerSettings
            {
                Converters = new JsonConverter[] { new GraphObjectWriteConverter() },
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                TypeNameHandling = TypeNameHandling.None,
                DateParseHandling = DateParseHandling.None,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Error = (sender, args) => { args.ErrorContext.Handled = true; }
            };
            readSettings = new JsonSerializerSettings
            {
                Converters = new JsonConverter[] { new GraphObjectConverter() },
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                TypeNameHandling = TypeNameHandling.None,
                DateParseHandling = DateParseHandling.None,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Error = (sender, args) => { args.ErrorContext.Handled = false; }
            };
        }

        /// <summary>
        /// A null stream yields default(T). The reader is created with leaveOpen true, so the
        /// stream stays usable for the ErrorResponse fallback after a failure.
        /// </summary>
        public T DeserializeObject<T>(Stream stream)
        {
            if (stream == null)
            {
                return default;
            }
            using StreamReader streamReader = new StreamReader(stream, Encoding.UTF8, true, 4096, true);
            using JsonTextReader jsonTextReader = new JsonTextReader(streamReader);
            try
            {
                var serializer = JsonSerializer.Create(readSettings);
                return serializer.Deserialize<T>(jsonTextReader);
            }
            catch (Exception ex)
            {
                var type = typeof(T);
                logger.Warn($"Failed to deserialize type {type.Name}: {ex.Message}");
                if (type == typeof(ErrorResponse))
                {
                    try
                    {
                        // Rewinding needs a seekable stream; if it fails, the empty catch falls
                        // through and the original exception is rethrown.
                        stream.Position = 0;
                        var value = streamReader.ReadToEnd();
                        // An HTML body is replaced by a generic resource message, while the raw
                        // text is kept in NativeStream.
                        var isHtml = this.CheckHtmlContent(value);
                        return (T)(object)new ErrorResponse
                        {
                            Error = new Contracts.Models.UnexpectedGraphError
                            {
                                Message = isHtml ? Cyverex.ServiceManager.Resources.Errors.Office_UnexpectedErrorStream : value,
                                Code = System.Net.HttpStatusCode.BadRequest.ToString(),
                                NativeStream = value,
                                IsHtmlStream = isHtml
                            }
                        };
                    }
                    catch
                    {
                    }
                }
                // This rethrows the original deserialization exception, preserving its stack
                // trace.
                throw;
            }
        }

        /// <summary>
        /// A null or empty string yields default(T); unlike the stream overload, there is no
        /// ErrorResponse fallback here.
        /// </summary>
        public T DeserializeObject<T>(string inputString)
        {
            if (string.IsNullOrEmpty(inputString))
            {
                return default;
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(inputString, readSettings);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to deserialize type {typeof(T).Name}. Value: {inputString} Error: {ex.Message}");
                throw;
            }
        }

        public string SerializeObject(object serializeableObject)
        {
            if (serializeableObject == null)
            {
                return null;
            }
            // The stream is read from its current position, and disposing the reader also closes
            // the stream.
            if (serializeableObject is Stream stream)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            if (serializeableObject is string payloadStr)
            {
                return payloadStr;
            }
            return JsonConvert.SerializeObject(serializeableObject, writeSettings);
        }

        /// <summary>
        /// Any tag-like "&lt;...&gt;" sequence counts as HTML. A regex failure also returns true,
        /// so the raw text is not used as the message.
        /// </summary>
        private bool CheckHtmlContent(string message)
        {
            try
            {
                var regex = new Regex("<[^>]+>");
                return regex.IsMatch(message);
            }
            catch
            {
                return true;
            }
        }
    }
}
