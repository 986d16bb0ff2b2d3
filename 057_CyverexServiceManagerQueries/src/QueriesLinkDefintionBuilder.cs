/*
 * Supplies the fixed link definitions that tie Queries records to Accounts records: one for the
 * creator and one for the modifier, each keyed by a constant Guid held in a field.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Queries
{
    public sealed class QueriesLinkDefintionBuilder : ILinkDefintionBuilder
    {
        // creator
        private readonly Guid creatorId = new Guid("B54D8402-0A6E-4EB0-ABFE-C02AD22FAB20");
        // modifier
        private readonly Guid modifierId = new Guid("8F08856D-B078-41F5-A5A2-0C5DBDE5C705");

        /// <inheritdoc />
        public IEnumerable<LinkDefinition> GetDefinitions()
        {
            // A new two-element array is built on each call. The created-by link is flagged
            // Predefined and names a back link, createdObjects; the modified-by link has no flags
            // and no back link.
            return new[]
            {
                // created by
                new LinkDefinition
                {
                    Flags = LinkFlags.Predefined,
                    LeftType = "Queries",
                    Relation = "createdBy",
                    RightType = "Accounts",
                    UniqueId = creatorId,
                    BackLink = "createdObjects"
                },
                // modified by
                new LinkDefinition
                {
                    Flags = LinkFlags.None,
                    LeftType = "Queries",
                    Relation = "modifiedBy",
                    RightType = "Accounts",
                    UniqueId = modifierId
                }
            };
        }
    }
}
