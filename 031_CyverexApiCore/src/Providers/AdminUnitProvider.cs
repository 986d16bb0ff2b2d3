using System;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Providers
{
    /// <summary>
    /// Admin units as the API shows them: read through the admin unit service (the caller's units, with the
    /// self-service unit where the caller has self-service access), added and deleted on the policy manager service.
    /// </summary>
    internal sealed class AdminUnitProvider : IAdminUnitProvider
    {
        private readonly IAdminUnitService adminUnitService;
        private readonly ICommunicationManager communicationManager;
        private readonly IAdminObjectConverter<AdminUnitWebQuery, adminUnit> adminUnitConverter;

        public AdminUnitProvider(IAdminUnitService adminUnitService, ICommunicationManager communicationManager, IAdminObjectConverter<AdminUnitWebQuery, adminUnit> adminUnitConverter)
        {
            this.adminUnitService = adminUnitService;
            this.communicationManager = communicationManager;
            this.adminUnitConverter = adminUnitConverter;
        }

        public IQueryable<adminUnit> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            return this.adminUnitService.GetAll(authInfo)
                .Select(d => this.adminUnitConverter.ConvertToGraphObject(d, null))
                .ToList()
                .AsQueryable();
        }

        /// <summary>
        /// An id that is not a Guid throws; an unknown one gives null.
        /// </summary>
        public adminUnit GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            AdminUnitWebQuery adminUnit = this.adminUnitService.Get(authInfo, new RuleLookupKey { Id = Guid.Parse(id) });
            return adminUnit == null ? null : this.adminUnitConverter.ConvertToGraphObject(adminUnit, null);
        }

        public IQueryable<adminUnit> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            AdminUnitWebQuery adminUnit = this.adminUnitService.Get(authInfo, new RuleLookupKey { Name = name });
            return (adminUnit == null ? Enumerable.Empty<adminUnit>() : new[] { this.adminUnitConverter.ConvertToGraphObject(adminUnit, null) }).AsQueryable();
        }

        /// <summary>
        /// A unit without an id gets a new one; the caller becomes its creator and updater, as for rules.
        /// </summary>
        public adminUnit Add(AuthenticationInfo authInfo, adminUnit adminUnit)
        {
            if (string.IsNullOrWhiteSpace(adminUnit.Id))
            {
                adminUnit.Id = Guid.NewGuid().ToString();
            }

            var initiator = Utils.ConvertAuthInfoToInitiator(authInfo);
            adminUnit.CreatedBy = initiator;
            adminUnit.UpdatedBy = initiator;
            adminUnit.WhenCreated = DateTimeOffset.UtcNow;
            adminUnit.WhenUpdated = DateTimeOffset.UtcNow;

            AdminUnitWebQuery adminObject = this.adminUnitConverter.ConvertToAdminObject(adminUnit);
            return this.communicationManager.AddAdminUnit(authInfo, adminObject) ? this.adminUnitConverter.ConvertToGraphObject(adminObject, null) : null;
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            return this.communicationManager.DeleteAdminUnit(authInfo, Guid.Parse(id));
        }
    }
}
