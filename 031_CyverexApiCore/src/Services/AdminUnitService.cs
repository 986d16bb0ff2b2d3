/*
 * Serves admin-unit reads to a caller, merging the units visible to that caller with a
 * self-service unit built in memory. A lookup resolves a unit by id or by case-insensitive name
 * and then asks the access-check service for permission. A refused unit raises
 * SecurityAccessDeniedException, while an unknown unit simply yields null.
 */
namespace Cyverex.Api.Core.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel.Security;
    using Cyverex.Api.Core.Contracts.Contexts;
    using Cyverex.Api.Core.Contracts.Security;
    using Cyverex.Api.Graph.Contracts.Exceptions;
    using Cyverex.PolicyManager.Common;
    using Misc = Cyverex.PolicyManager.Common.Misc;

    internal sealed class AdminUnitService : Contracts.Services.IAdminUnitService
    {
        private readonly Contracts.Services.IAccessCheckService accessCheckService;
        private readonly Contracts.Services.IAdminObjectsService adminObjectsService;

        public AdminUnitService(Contracts.Services.IAccessCheckService accessCheckService, Contracts.Services.IAdminObjectsService adminObjectsService)
        {
            this.accessCheckService = accessCheckService;
            this.adminObjectsService = adminObjectsService;
        }

        /// <summary>
        /// The self-service unit is appended after the loaded ones only when the caller holds some
        /// self-service access, and it is a new object on each call.
        /// </summary>
        public IEnumerable<AdminUnitWebQuery> GetAll(AuthenticationInfo authInfo)
        {
            var list = this.adminObjectsService.GetAdminUnits(authInfo).Values.ToList();

            if (this.accessCheckService.HasAnySelfServiceAccess(authInfo))
            {
                list.Add(SelfServiceAdminUnit.CreateAdminUnit());
            }

            return list;
        }

        public AdminUnitWebQuery Get(AuthenticationInfo authInfo, RuleLookupKey context)
        {
            // The predefined id is handled before any lookup because that unit is built in memory,
            // not read from the caller's admin units. Access to it depends on self-service rights,
            // not on IsAdminUnitAllowed.
            if (context.Id == Misc.SharedGuids.PredefinedAdminUnitMyProfileAndPassword)
            {
                if (!this.accessCheckService.HasAnySelfServiceAccess(authInfo))
                {
                    throw new SecurityAccessDeniedException();
                }

                return SelfServiceAdminUnit.CreateAdminUnit();
            }

            AdminUnitWebQuery adminUnit = FindAdminUnit(this.adminObjectsService.GetAdminUnits(authInfo), context.Id, context.Name);

            // A missing unit returns null before the permission check, so callers can tell an
            // absent unit from a forbidden one.
            if (adminUnit == null)
            {
                return null;
            }

            if (!this.accessCheckService.IsAdminUnitAllowed(authInfo, adminUnit))
            {
                throw new SecurityAccessDeniedException();
            }

            return adminUnit;
        }

        /// <summary>
        /// An id, when present, wins and the name is ignored; with neither an id nor a name the
        /// result is null. Name matching is ordinal and case-insensitive, so "Sales" and "SALES"
        /// both match "sales". Two such matches throw MultipleObjectsFoundException rather than
        /// picking one.
        /// </summary>
        private static AdminUnitWebQuery FindAdminUnit(IReadOnlyDictionary<Guid, AdminUnitWebQuery> all, Guid? id, string name)
        {
            AdminUnitWebQuery adminUnit = null;

            if (id.HasValue)
            {
                if (!all.TryGetValue(id.Value, out adminUnit) || adminUnit == null)
                {
                    return null;
                }
            }
            else if (name != null)
            {
                IEnumerable<AdminUnitWebQuery> list = all.Values.Where(r => StringComparer.OrdinalIgnoreCase.Equals(r.Name, name));
                if (list.Count() > 1)
                {
                    throw new MultipleObjectsFoundException(name);
                }

                adminUnit = list.FirstOrDefault();
            }

            return adminUnit;
        }
    }

    internal static class SelfServiceAdminUnit
    {
        /// <summary>
        /// Both timestamps take the same UtcNow reading, so WhenCreated equals WhenUpdated. The
        /// display name comes from the default web strings table.
        /// </summary>
        public static AdminUnitWebQuery CreateAdminUnit()
        {
            DateTime utcNow = DateTime.UtcNow;
            return new AdminUnitWebQuery
            {
                AdminUnitId = Misc.SharedGuids.PredefinedAdminUnitMyProfileAndPassword,
                Name = SharedWebStrings.GetDefaultWebStrings()[SharedWebStrings.SSAdminUnitNameId],
                Enabled = true,
                WhenCreated = utcNow,
                WhenUpdated = utcNow
            };
        }

        /// <summary>
        /// Builds a PSReportQuery rule under the predefined self-service admin unit id, with the
        /// fixed FakeSelfServiceQuery id and a literal English name.
        /// </summary>
        public static PSQueryPolicyRule CreateFakeQuery()
        {
            return new PSQueryPolicyRule
            {
                RuleId = Misc.SharedGuids.FakeSelfServiceQuery,
                Name = "My Profile & Password Rules",
                Type = RuleTypeHandleEnum.PSReportQuery,
                AdminUnitId = Misc.SharedGuids.PredefinedAdminUnitMyProfileAndPassword
            };
        }
    }
}
