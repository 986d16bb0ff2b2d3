using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit
{
    /// <summary>
    /// Sets initiator, discovery status and change time only on role-assignment records and on
    /// tenant records whose administrator role list changed. Any other record passes through
    /// unchanged.
    /// </summary>
    public class AzureResourceMatcher : IAzureResourceMatcher
    {
        readonly ILog logger;
        readonly ILastStateReader lastStateReader;

        public AzureResourceMatcher(ILastStateReader lastStateReader, ILog logger)
        {
            this.lastStateReader = lastStateReader;
            this.logger = logger;
        }

        public async Task InitialCheckAsync(GraphObject record)
        {
            var recordType = record.GetNestedType();
            var changeType = record.GetChangeType();
            if (changeType == Cyverex.ServiceManager.Schema.Contracts.Models.objectChangeType.created ||
                changeType == Cyverex.ServiceManager.Schema.Contracts.Models.objectChangeType.modified)
            {
                //Special consideration for Azure resources
                if (recordType.Equals("cyverex.azureRM.azureRoleAssignment"))
                {
                    // The updater wins over the creator, so an edited assignment credits the
                    // latest change. With neither one present the record is left with no initiator
                    // at all.
                    var assigner = record.GetAdded<GraphObject>("updatedBy") ?? record.GetAdded<GraphObject>("createdBy");
                    if (assigner is null)
                        return;

                    record.Set("initiatorId", assigner.GetId());
                    record.Set("initiatorName", assigner.GetObjectName());
                    record.Set("discoveryStatus", 1);

                    // The time comes from the same updated-then-created order, so it normally
                    // matches the chosen assigner. The initiator is still recorded when no time is
                    // found.
                    var when = record.GetAdded<DateTimeOffset?>("updatedOn") ??
                        record.GetAdded<DateTimeOffset?>("createdOn");

                    if (when is not null)
                        record.Set("auditDateTime", when.Value.UtcDateTime);
                }
            }

            // This is a separate check rather than an else branch, yet an Updated role-assignment
            // record still never matches it, because it needs the tenant type.
            if (changeType == Cyverex.ServiceManager.Schema.Contracts.Models.objectChangeType.modified)
            {
                //Special consideration for Admin Role Assignment
                if (recordType.Equals("microsoft.graph.msGraphTenant") &&
                    record.GetModifiedProps().Contains("azureResourcesAdministrators"))
                {
                    // Only the first added administrator link is used. If several were added in
                    // one change, the rest get no initiator of their own.
                    var roleLink = record.GetAsGraphCollection(
                        Cyverex.ServiceManager.Schema.Contracts.Constants.HistoryRecordProps.MakeAdded("azureResourcesAdministrators"))?.FirstOrDefault();
                    if (roleLink is null)
                        return;

                    //First we need to understand who assigned this role
                    var assigner = roleLink.Get<GraphObject>("updatedBy") ?? roleLink.Get<GraphObject>("createdBy");

                    //Maybe the connector has not yet returned the right question, go ahead and retrive it
                    //this will also mean that some mappers like updatedOn may be incomplete, ignore
                    if (assigner is null)
                    {
                        // The stored state is asked only for the four properties used below, so
                        // later steps can read them without another fetch.
                        var assignment = await lastStateReader.TryReadAsync("cyverex.azureRM.azureRoleAssignment",
                            roleLink.GetId(), new[] { "createdBy", "updatedBy", "updatedOn", "createdOn" });
                        //The resource may have been purged for some reason
                        if (assignment is null)
                            return;

                        //Has match, extract who assigned it, this should be safe since a link is created
                        //when a role is assigned and the assigner is a must parameter
                        assigner = assignment.Get<GraphObject>("updatedBy") ?? assignment.Get<GraphObject>("createdBy");

                        //Lastly if the reference was not resolved, better abort here
                        if (assigner is null)
                            return;
                    }

                    record.Set("initiatorId", assigner.GetId());
                    record.Set("initiatorName", assigner.GetObjectName());
                    record.Set("discoveryStatus", 1);

                    // The time is read only from the link's updatedOn, never createdOn, even when
                    // the assigner came from the stored state.
                    var when = roleLink.Get<DateTimeOffset?>("updatedOn");
                    if (when is not null)
                        record.Set("auditDateTime", when.Value.UtcDateTime);
                }
            }
        }
    }
}
