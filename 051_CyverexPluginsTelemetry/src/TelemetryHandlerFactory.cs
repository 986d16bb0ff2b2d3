/*
 * Turns a JSON handler definition into a handler: the generic base fills a new T's properties from
 * matching JSON fields, and subclasses add their own setup after that.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable CS0067
namespace Cyverex.Plugins.Telemetry;
internal abstract class TelemetryHandlerFactory
{
    internal abstract ITelemetryHandler Create(JObject o);
}

internal abstract class GenericHandlerFactory<T> : TelemetryHandlerFactory where T : ITelemetryHandler
{
    internal override ITelemetryHandler Create(JObject o) => o.ToObject<T>();
}
