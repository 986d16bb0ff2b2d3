/*
 * Generic contract for listing, fetching, adding and deleting one kind of admin object for an
 * authenticated caller. Ids are strings here, and reads take request options while writes do not.
 */
using System.Linq;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Misc; 

namespace Cyverex.Api.Core.Contracts.Providers 
{ 
    public interface IAdminObjectProvider<T>
    {
        IQueryable<T> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions);
        T GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions);
        IQueryable<T> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions);
        T Add(AuthenticationInfo authInfo, T rule);
        bool Delete(AuthenticationInfo authInfo, string id);
    }
}
