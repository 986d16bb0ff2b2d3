/*
 * Serves one read-only record describing the service instance. Get asks the communication manager
 * for the service info tied to the caller's authentication and returns it as a single-element
 * queryable. Add, Delete, GetById and GetByName throw NotSupportedException, so Get is the only
 * working entry point.
 */
using System;
using System.Linq;

using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Providers
{
	internal sealed class CommonDetailsProvider : ICommonDetailsProvider
	{
		private readonly ICommunicationManager communicationManager;

		public CommonDetailsProvider(ICommunicationManager communicationManager)
		{
			this.communicationManager = communicationManager;
		}
		public commonDetails Add(AuthenticationInfo authInfo, commonDetails rule)
		{
			throw new NotSupportedException();
		}

		public bool Delete(AuthenticationInfo authInfo, string id)
		{
			throw new NotSupportedException();
		}

		public IQueryable<commonDetails> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
		{
			return (new commonDetails[] { GetCommonDetails(authInfo) }).AsQueryable();
		}

		public commonDetails GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
		{
			throw new NotSupportedException();
		}

		public IQueryable<commonDetails> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
		{
			throw new NotSupportedException();
		}

		private commonDetails GetCommonDetails(AuthenticationInfo authInfo)
		{
			// A null service info still yields a record, with a null HostName and InstanceId left
			// at the default value of its type.
			ServiceInfo serviceInfo = communicationManager.GetServiceInfo(authInfo);
			return new commonDetails
			{
				HostName = serviceInfo?.Name,
				InstanceId = serviceInfo != null ? serviceInfo.ServerId : default
			};
		}
	}
}
