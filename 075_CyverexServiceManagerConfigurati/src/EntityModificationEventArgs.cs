/*
 * Carries event data pairing an entity id with the ModifyRequest describing its change, both fixed
 * at construction.
 */
using System;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Configuration.Contracts
{
    public sealed class EntityModificationEventArgs: EventArgs
    {
        /// <summary>
        /// Stores id and request as given, with no null checks.
        /// </summary>
        public EntityModificationEventArgs(string id, ModifyRequest request)
        {
            Id = id;
            Request = request;
        }

        public string Id { get; private set; }

        public ModifyRequest Request { get; private set; }
    }
}
