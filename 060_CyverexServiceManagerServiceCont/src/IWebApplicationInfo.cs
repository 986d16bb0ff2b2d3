using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.AccessControl;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for web api app.
	/// </summary>
	public interface IWebApplicationInfo
	{
		/// <summary>
		/// Gets a root endpoint for all api methods.
		/// </summary>
		string RootEndpoint { get; }
		/// <summary>
		/// Gets a current api app name.
		/// </summary>
		string AppName { get; }
		/// <summary>
		/// Gets a current api company name.
		/// </summary>
		string CompanyName { get; }
		/// <summary>
		/// Gets api sheme version.
		/// </summary>
		int JsonShemeVersion { get; }
	}
}
