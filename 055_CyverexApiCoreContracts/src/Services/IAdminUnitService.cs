using System;
using System.Collections.Generic;
using System.ServiceModel.Security;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    public interface IAdminUnitService
    {
        IEnumerable<AdminUnitWebQuery> GetAll(AuthenticationInfo authInfo);
        AdminUnitWebQuery Get(AuthenticationInfo authInfo, RuleLookupKey context);
    }
}
