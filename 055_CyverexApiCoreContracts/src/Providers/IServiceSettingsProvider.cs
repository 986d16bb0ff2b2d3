using System;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// The service's settings as OData entities.
    /// </summary>
    public interface IServiceSettingsProvider
    {
        serviceSetting Add(AuthenticationInfo authInfo, serviceSetting rule);
        bool Delete(AuthenticationInfo authInfo, string id);
        IQueryable<serviceSetting> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions);
        serviceSetting GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions);
        IQueryable<serviceSetting> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions);
    }
}
