/*
 * Declares one collection link from AuditLog to HistoryRecords, named changeRecords, where the
 * right side is matched by auditLogId and reaches back through auditLogEvent.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Audit.Schema;

public sealed class LinkDefintionBuilder : ILinkDefintionBuilder
{
    /// <summary>
    /// Fixed value, so each call to GetDefinitions reports the same UniqueId for this link.
    /// </summary>
    private readonly Guid recordsId = new("3F1CFFB6-703C-4A91-9DEB-54ADD83D1976");

    public IEnumerable<LinkDefinition> GetDefinitions() =>
        new[]
        {
            new LinkDefinition
            {
                Flags = LinkFlags.Collection | LinkFlags.TemplateTableUnused,
                LeftType = "AuditLog",
                Relation = "changeRecords",
                RightType = "HistoryRecords",
                UniqueId = recordsId,
                RightKey = "auditLogId",
                BackLink = "auditLogEvent"
            }
        };
}
