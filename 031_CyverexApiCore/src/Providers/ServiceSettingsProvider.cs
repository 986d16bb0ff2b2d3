/*
 * Exposes the policy manager's service settings as a queryable. Get is the only member here with a
 * body, and it converts all the settings returned by the communication manager in one pass.
 */
using System;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Providers
{
    /// <summary>
    /// Every call to Get goes straight to the communication manager; nothing is cached on the
    /// instance.
    /// </summary>
    internal sealed class ServiceSettingsProvider : IServiceSettingsProvider
    {
        #region Fields

        private readonly ICommunicationManager communicationManager;

        #endregion

        #region CTORs

        public ServiceSettingsProvider(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        #endregion

        public serviceSetting Add(AuthenticationInfo authInfo, serviceSetting rule)
        {
            throw new NotImplementedException();
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// requestOptions is not read. The full settings list is fetched, converted and wrapped
        /// with AsQueryable, so any later filtering or paging by the caller runs in memory over
        /// that list.
        /// </summary>
        public IQueryable<serviceSetting> Get(AuthenticationInfo               authInfo,
                                              IAdditionalRequestQueryOptions requestOptions)
        {
            return AdminToODataConvertUtils.ConvertPolicyManagerSettings(communicationManager.GetPolicyManagerSettings(authInfo)).AsQueryable();
        }

        public serviceSetting GetById(AuthenticationInfo               authInfo,
                                      string                           id,
                                      IAdditionalRequestQueryOptions requestOptions)
        {
            throw new NotImplementedException();
        }

        public IQueryable<serviceSetting> GetByName(AuthenticationInfo authInfo,
                                                    string             name,
                                                    IAdditionalRequestQueryOptions requestOptions)
        {
            throw new NotImplementedException();
        }
    }
}
