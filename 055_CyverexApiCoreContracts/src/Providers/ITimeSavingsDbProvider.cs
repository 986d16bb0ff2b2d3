/*
 * Exposes managedSystemCounter records as a queryable set for an authenticated caller.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using System.Linq;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface ITimeSavingsDbProvider
    {
        IQueryable<managedSystemCounter> GetSystemCounters(AuthenticationInfo authInfo);
    }
}
