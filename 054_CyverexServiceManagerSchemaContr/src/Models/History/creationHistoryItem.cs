/*
 * Records one creation event for an entity type: the id of its last state, the id of the created
 * object and when it was created, all stored in the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.History
{
    public class creationHistoryItem : entity
    {
        public string entityType
        {
            get { return GetMember<string>("entityType"); }
            set
            {
                SetMember(value, "entityType");
            }
        }

        public Guid lastStateId
        {
            get { return GetMember<Guid>("lastStateId"); }
            set
            {
                SetMember(value, "lastStateId");
            }
        }

        public string createdOriginalId
        {
            get { return GetMember<string>("createdOriginalId"); }
            set
            {
                SetMember(value, "createdOriginalId");
            }
        }

        /// <summary>
        /// Generated combines the Auto and Insert options with a bitwise OR. The attribute only
        /// marks the property here, and the setter remains public.
        /// </summary>
        [Generated(Option = GeneratedOption.Auto | GeneratedOption.Insert)]
        public DateTime createdDateTime
        {
            get { return GetMember<DateTime>("createdDateTime"); }
            set
            {
                SetMember(value, "createdDateTime");
            }
        }

        /// <summary>
        /// originalId and managedSystemId come from the base entity, while createdOriginalId
        /// belongs to this class, so the summary shows both ids side by side.
        /// </summary>
        public override string ToString()
        {
            return $"System: {managedSystemId} Type: {entityType} Last Id: {lastStateId} Original ID: {originalId} Created ID: {createdOriginalId} Time: {createdDateTime}";
        }
    }
}
