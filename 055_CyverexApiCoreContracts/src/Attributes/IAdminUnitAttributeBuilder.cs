using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Attributes.AdminUnits
{
    /// <summary>
    /// Builds attributes of an admin unit's OData entity.
    /// </summary>
    public interface IAdminUnitAttributeBuilder
    {
        void Build(adminUnit resultEntity, AdminUnitAttributeContext context);
        IEnumerable<string> Attributes { get; }
    }
}
