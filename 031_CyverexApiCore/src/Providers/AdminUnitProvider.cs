using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Attributes.AdminUnits;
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
    /// self-service unit where the caller has self-service access) and completed by the registered attribute builders
    /// (the menu order), added and deleted on the policy manager service.
    /// </summary>
    internal sealed class AdminUnitProvider : IAdminUnitProvider
    {
        private readonly IAdminUnitService adminUnitService;
        private readonly ICommunicationManager communicationManager;
        private readonly IAdminObjectConverter<AdminUnitWebQuery, adminUnit> adminUnitConverter;
        private readonly IEnumerable<IAdminUnitAttributeBuilder> attributeBuilders;

        public AdminUnitProvider(IAdminUnitService adminUnitService, ICommunicationManager communicationManager, IAdminObjectConverter<AdminUnitWebQuery, adminUnit> adminUnitConverter, IEnumerable<IAdminUnitAttributeBuilder> attributeBuilders)
        {
            this.adminUnitService = adminUnitService;
            this.communicationManager = communicationManager;
            this.adminUnitConverter = adminUnitConverter;
            this.attributeBuilders = attributeBuilders;
        }

        public IQueryable<adminUnit> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            return this.adminUnitService.GetAll(authInfo)
                .Select(this.ToGraphObject)
                .ToList()
                .AsQueryable();
        }

        /// <summary>
        /// An id that is not a Guid throws; an unknown one gives null.
        /// </summary>
        public adminUnit GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            AdminUnitWebQuery adminUnit = this.adminUnitService.Get(authInfo, new RuleLookupKey { Id = Guid.Parse(id) });
            return adminUnit == null ? null : this.ToGraphObject(adminUnit);
        }

        public IQueryable<adminUnit> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            AdminUnitWebQuery adminUnit = this.adminUnitService.Get(authInfo, new RuleLookupKey { Name = name });
            return (adminUnit == null ? Enumerable.Empty<adminUnit>() : new[] { this.ToGraphObject(adminUnit) }).AsQueryable();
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
            return this.communicationManager.AddAdminUnit(authInfo, adminObject) ? this.ToGraphObject(adminObject) : null;
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            return this.communicationManager.DeleteAdminUnit(authInfo, Guid.Parse(id));
        }

        private adminUnit ToGraphObject(AdminUnitWebQuery adminUnit)
        {
            adminUnit graphObject = this.adminUnitConverter.ConvertToGraphObject(adminUnit, null);
            var context = new AdminUnitAttributeContext { AdminUnit = adminUnit };
            foreach (IAdminUnitAttributeBuilder builder in this.attributeBuilders)
            {
                builder.Build(graphObject, context);
            }

            return graphObject;
        }
    }
}
