using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Attributes.AdminUnits;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Attributes.AdminUnits
{
    public interface IAdminUnitAttributeBuilder
    {
        void Build(adminUnit resultEntity, AdminUnitAttributeContext context);
        IEnumerable<string> Attributes { get; }
    }
}
