/*
 * Deserializes a unified audit JSON object into the event class that matches its RecordType field,
 * so later code can branch on the runtime type. The object is loaded whole, the record type is
 * read without regard to case, and a concrete instance is chosen. The serializer then fills that
 * instance from the same JSON. Only reading is supported, and writing throws.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Principal;

namespace Cyverex.ServiceManager.Audit;

public class UnifiedConverter : JsonConverter
{
    private readonly Type eventType = typeof(UnifiedLogEvent);

    public UnifiedConverter()
    {
    }

    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType)
    {
        return objectType == eventType || objectType.IsSubclassOf(eventType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        // Any token other than the start of an object, such as a JSON null, yields null.
        if (reader.TokenType != JsonToken.StartObject)
        {
            return null;
        }

        UnifiedLogEvent target = null;
        var jObject = JObject.Load(reader);
        var recordType = jObject.GetValue("RecordType", StringComparison.OrdinalIgnoreCase);
        if (recordType == null)
        {
            target = new UnifiedLogEvent();
        }

        // Parsing ignores case and also accepts numeric strings. A missing or unrecognised value
        // leaves targetType at the enum's default value. In every case the switch decides the
        // final type.
        Enum.TryParse<AuditLogRecordType>(recordType?.ToString(), true, out var targetType);
        switch (targetType)
        {
            case AuditLogRecordType.ExchangeAdmin:
                target = new ExchangeAdminEvent();
                break;

            case AuditLogRecordType.MicrosoftTeams:
                target = new TeamsLogEvent();
                break;
            case AuditLogRecordType.AzureActiveDirectory:
                target = new AzureDirectoryEvent();
                break;

            case AuditLogRecordType.AzureActiveDirectoryAccountLogon:
                target = new AzureDirectoryAccountLogonEvent();
                break;

            case AuditLogRecordType.AzureActiveDirectoryStsLogon:
                target = new AzureStsLogonEvent();
                break;

            default:
                target = new UnifiedLogEvent();
                break;
        }

        // Populate fills the chosen instance instead of deserializing by type, which keeps this
        // converter from being invoked again on the same object.
        serializer.Populate(jObject.CreateReader(), target);

        return target;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
