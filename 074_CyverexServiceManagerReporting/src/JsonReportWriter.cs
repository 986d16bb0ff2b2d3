/*
 * Streams report rows into one indented JSON array on the given stream. InitializeAsync must run
 * first, because it creates the writer and serializer options and opens the array. AddRowAsync and
 * AddRowsAsync then serialize each GraphObject as one array element. CompleteAsync or Dispose
 * closes the array and releases the writer. The date converters are built with the offset of the
 * config's time zone.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Graph.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using MoreLinq;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents a report writer that exports report to JSON.
/// </summary>
internal sealed class JsonReportWriter : IReportWriter
{
    private Utf8JsonWriter? writer;
    private readonly ITimeZones timeZones;
    private JsonSerializerOptions? options;

    /// <summary>
    ///     Creates new instance of <see cref="JsonReportWriter" />.
    /// </summary>
    /// <param name="timeZones">The instance of <see cref="ITimeZones" />.</param>
    public JsonReportWriter(ITimeZones timeZones)
    {
        this.timeZones = timeZones;
    }

    /// <inheritdoc />
    public Task InitializeAsync(Stream stream, ReportConfig config)
    {
        writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        options = new JsonSerializerOptions { WriteIndented = true };
        // Both date converters get the same offset, looked up from config.TimeZone through
        // ITimeZones, so DateTime and DateTimeOffset values in one report follow one zone.
        options.Converters.Add(new JsonDateTimeConverter(timeZones.GetOffsetSpan(config.TimeZone)));
        options.Converters.Add(new JsonDateTimeOffsetConverter(timeZones.GetOffsetSpan(config.TimeZone)));
        options.Converters.Add(new JsonGraphConverter());
        options.Converters.Add(new JsonStringEnumConverter());
        options.Converters.Add(new JsonGraphCollectionConverter());

        // The top-level array is opened here, so every row written later becomes an element of it;
        // Dispose writes the matching end.
        writer.WriteStartArray();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task AddRowAsync(GraphObject item)
    {
        JsonSerializer.Serialize(writer, item, options);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task AddRowsAsync(IEnumerable<GraphObject> items)
    {
        items.ForEach(item => JsonSerializer.Serialize(writer, item, options));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task CompleteAsync()
    {
        Dispose();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The array is closed on dispose, and writer is set to null afterwards, so a second
        // Dispose or CompleteAsync does nothing instead of writing another end.
        writer?.WriteEndArray();
        writer?.Dispose();
        writer = null;
    }
}
