using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Extensions.FileProviders;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for service application state control.
	/// </summary>
	public interface IApplicationStateControl
	{
		/// <summary>
		/// Represents a starting handler.
		/// </summary>
		Task OnStartingAsync();
		/// <summary>
		/// Represents a started handler.
		/// </summary>
		Task OnStartedAsync();
		/// <summary>
		/// Represents a stopping handler.
		/// </summary>
		Task OnStoppingAsync();
		/// <summary>
		/// Represents an application fail handler.
		/// </summary>
		/// <param name="error">An occured exception.</param>
		/// <param name="stop">Signals about critical fail.</param>
		Task OnFailureAsync(Exception error, bool stop);
		/// <summary>
		/// Sets an application operating mode.
		/// </summary>
		/// <param name="runMode">Target operating mode.</param>
		/// <returns>Previous operation mode.</returns>
		Task<ApplicationOperatingMode> SetModeAsync(ApplicationOperatingMode runMode);
		/// <summary>
		/// Sets a state message.
		/// </summary>
		/// <param name="messageTemplate">Message formattable template.</param>
		/// <param name="args">Template arguments.</param>
		Task SetStateMessageAsync(string messageTemplate, params object[] args);
	}


}
