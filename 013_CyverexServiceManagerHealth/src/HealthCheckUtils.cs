/*
 * Renders a health report as indented JSON: an overall status, then one object per check with its
 * status, description and data. Data keys are camel-cased, and data values are serialized with
 * shared options that write enums as camelCase strings. The whole document is built in memory
 * before it is written to the response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Health
{
    public static class HealthCheckUtils
    {
        /// <summary>
        /// Built once in the static constructor and reused for every data value; the enum converter
        /// is created with integer values allowed.
        /// </summary>
        public static readonly JsonSerializerOptions jsonOptions;

        static HealthCheckUtils()
        {
            jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            jsonOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        }

        public static Task WriteResponseAsync(HttpContext context, HealthReport result)
        {
            context.Response.ContentType = "application/json; charset=utf-8";

            var options = new JsonWriterOptions { Indented = true };

            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                writer.WriteStartObject();
                // Statuses are written with ToString, so they appear as "Healthy" or "Unhealthy",
                // unlike the camelCase enums inside data.
                writer.WriteString("status", result.Status.ToString());
                writer.WriteStartObject("results");

                foreach (var entry in result.Entries)
                {
                    writer.WriteStartObject(entry.Key);
                    writer.WriteString("status", entry.Value.Status.ToString());
                    writer.WriteString("description", entry.Value.Description);
                    writer.WriteStartObject("data");

                    foreach (var item in entry.Value.Data)
                    {
                        writer.WritePropertyName(ToCamelCase(item.Key));
                        // Serializes with the runtime type so all members of a derived value are
                        // written; a null value falls back to object and is written as null.
                        JsonSerializer.Serialize(
                            writer, item.Value, item.Value?.GetType() ?? typeof(object), jsonOptions);
                    }

                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
                writer.WriteEndObject();
            }

            // The writer was disposed above, which flushes it, so the buffer is complete when it
            // is read here.
            var json = Encoding.UTF8.GetString(stream.ToArray());

            return context.Response.WriteAsync(json);
        }


        internal static string ToCamelCase(string s)
        {
            // Lowers only the first character, e.g. "UiScheme" becomes "uiScheme"; keys must be
            // non-empty.
            return char.ToLowerInvariant(s[0]) + s[1..];
        }
    }
}
