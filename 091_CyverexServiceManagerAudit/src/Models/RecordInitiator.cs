/*
 * Holds the initiator found for one audit record, together with the record, correlation and event
 * identifiers, the event time and the name of the matcher that found it. The constructor sets
 * these. Saved and AdditionalDetails stay false and null until set later.
 */
using System;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit.Models;

/// <summary>
/// For internal use. You can add additional documentation by updating the associated markdown file
/// </summary>
public class RecordInitiator
{
    public RecordInitiator(string matcher, string recordId, string correlationId, string eventId,
        DateTime? eventDateTime, Initiator initiator)
    {
        Matcher = matcher;
        RecordId = recordId;
        CorrelationId = correlationId;
        EventId = eventId;
        EventDateTime = eventDateTime;
        Initiator = initiator;
    }

    internal string RecordId { get; set; }

    internal string CorrelationId { get; set; }

    internal string EventId { get; set; }

    /// <summary>
    /// Nullable because some records carry no event time.
    /// </summary>
    internal DateTime? EventDateTime { get; set; }

    internal string Matcher { get; set; }

    internal Initiator Initiator { get; set; }

    /// <summary>
    /// Starts false, since the constructor never sets it.
    /// </summary>
    internal bool Saved { get; set; }

    /// <summary>
    /// Null until assigned, because the constructor does not take details.
    /// </summary>
    internal keyValuePair[] AdditionalDetails { get; set; }
}
