/*
 * Supplies two fixed link definitions to the storage layer: principals to their roles, and
 * accounts to their profile elements. Each definition carries a constant GUID as UniqueId, a
 * forward relation name, a backlink name and behaviour flags, and a new array is built on every
 * call.
 */
namespace Cyverex.ServiceManager.Authorization
{
    using Cyverex.ServiceManager.Service.Contracts;
    using Cyverex.ServiceManager.Storage.Contracts;
    using Cyverex.ServiceManager.Storage.Contracts.Models;
    using System;
    using System.Collections.Generic;

    public sealed class LinkDefintionBuilder : ILinkDefintionBuilder
    {
        /// <summary>
        /// Constant identifier written into UniqueId of the principal-to-roles definition, so every
        /// call reports the same id for that link.
        /// </summary>
        private readonly Guid principalRolesId = new Guid("208A574E-81BC-438A-B97A-FDB7D1643141");
        private readonly Guid rolePrincipalsId = new Guid("4FDC2598-79EF-4449-852F-BC2D99994CBA");
        /// <summary>
        /// The profiles id.
        /// </summary>
        private readonly Guid profilesId = new Guid("2D961027-AFB7-41C5-B330-8B388DF03557");

        /// <summary>
        /// Gets the definitions.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<LinkDefinition> GetDefinitions()
        {
            return new[]
            {
                new LinkDefinition
                {
                    // Flags combine by bitwise OR, so this link carries both DeleteOnLeftdelete
                    // and HasBacklink; the profile link below also sets RightKeyIndex, paired with
                    // its RightKey "accountId".
                    Flags = LinkFlags.DeleteOnLeftdelete | LinkFlags.HasBacklink,
                    LeftType = "Principals",
                    Relation = "roles",
                    RightType = "Roles",
                    UniqueId = this.principalRolesId,
                    BackLink = "principals"
                },
                new LinkDefinition
                {
                    Flags = LinkFlags.DeleteOnLeftdelete | LinkFlags.HasBacklink | LinkFlags.RightKeyIndex,
                    LeftType = "Accounts",
                    Relation = "profileElements",
                    RightType = "ProfileElements",
                    UniqueId = this.profilesId,
                    RightKey = "accountId",
                    BackLink = "account"
                },
            };
        }
    }
}
