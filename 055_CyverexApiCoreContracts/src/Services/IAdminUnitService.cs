using System;
using System.Collections.Generic;
using System.ServiceModel.Security;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    /// <summary>
    /// The admin units a caller may see: all of them, or one looked up by id or name.
    /// </summary>
    public interface IAdminUnitService
    {
        IEnumerable<AdminUnitWebQuery> GetAll(AuthenticationInfo authInfo);
        AdminUnitWebQuery Get(AuthenticationInfo authInfo, RuleLookupKey context);
    }
}
