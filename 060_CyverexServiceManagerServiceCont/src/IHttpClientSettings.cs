/*
 * Provides an optional HTTP client timeout and the web proxy to use.
 */
using System;
using System.Net;

namespace Cyverex.ServiceManager.Service.Contracts
{
	public interface IHttpClientSettings
	{
		TimeSpan? GetClientTimeout();
		IWebProxy GetProxy();
	}
}
