/*
 * Converts Windows event log XML records into audit log events by routing each record to a
 * converter registered for its event id. Converters come from a factory and are indexed by the ids
 * they report, in a static map shared by every instance. ConvertEventsAsync parses the XML, groups
 * records by converter, lets each converter turn its group into events, and returns them ordered
 * by original id. GetCollectionFilter combines the converters' collection filters using the same
 * grouping.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Converters.WindowsEventLog;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Xml.Serialization;

namespace Cyverex.ServiceManager.Audit;

public class WindowsLogProcessor : IWindowsLogProcessor
{
    private readonly ILog logger;
    /// <summary>
    /// Because the map is static, ids registered by any instance remain for all instances. TryAdd
    /// keeps the first converter seen for each id.
    /// </summary>
    private static Dictionary<long, IWindowsLogConverter> converters = new Dictionary<long, IWindowsLogConverter>();

    public WindowsLogProcessor(ILog logger, IFactory<IWindowsLogConverter> converterFactory)
    {
        this.logger = logger;
        var items =  converterFactory.GetInstances();
        foreach( var item in items)
        {
            foreach(var id in item.GetEventIds())
            {
                converters.TryAdd(id, item);
            }
        }
    }

    public async Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(IEnumerable<string> xmlEvents, GraphObject machine)
    {
        // Records that fail to parse come back null and are dropped here.
        var events = xmlEvents.Select(item => this.XmlToLogEvent(item)).Where(a=>a != null).ToList();
        IEnumerable<auditLogEvent> records = Enumerable.Empty<auditLogEvent>();

        foreach (var group in events.GroupBy(a => GetConverter(a.System.EventID)))
        {
            // Records whose event id has no converter form a null-keyed group and produce no
            // events.
            if (group.Key != null)
            {
                records = records.Concat(await group.Key.ConvertEventsAsync(group, machine));
            }
        }

        // Numeric original ids sort in ascending order, and non-numeric ones sort as 0. OrderBy is
        // stable, so tied records keep the order the converters produced.
        return records.Where(a => a != null).OrderBy(a =>
        {
            long order = 0;
            if (long.TryParse(a.originalId, out order))
            {
                return order;
            }

            return 0;
        }).ToArray();
    }

    public string GetCollectionFilter(IEnumerable<long> eventIds)
    {
        var filterArray = new List<string>();
        foreach (var group in eventIds.GroupBy(a => GetConverter(a)))
        {
            if (group.Key != null)
            {
                var filter = group.Key.GetCollectionFilter(eventIds);
                filterArray.Add(filter);
            }
        }

        // Filters that a converter returns as null are skipped. Two filters f1 and f2 become "f1
        // or f2".
        return string.Join(" or ", filterArray.Where(a => a != null));
    }

    private Event XmlToLogEvent(string nativeLogXml)
    {
        try
        {
            // The root element must be in this namespace. Otherwise deserialization throws, the
            // error is logged and the record is ignored.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Event), "http://schemas.microsoft.com/win/2004/08/events/event");
            using (var stream = new StringReader(nativeLogXml))
            {
                return ((Event)xmlSerializer.Deserialize(stream));
            }
        }
        catch (Exception ex)
        {
            this.logger.Error($"Failed to convert event {nativeLogXml}", ex);
        }

        this.logger.Warn($"Ignored event {nativeLogXml}");
        return null;
    }

    private IWindowsLogConverter GetConverter(long id)
    {
        IWindowsLogConverter converter;
        converters.TryGetValue(id, out converter);
        return converter;
    }
}
