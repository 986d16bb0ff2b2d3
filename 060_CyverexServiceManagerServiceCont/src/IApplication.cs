using Cyverex.ServiceManager.Service.Contracts;
using System;

namespace Cyverex.ServiceManager.Service.Contracts
{

	/// <summary>
	/// Represents a base interface for service application.
	/// </summary>
	public interface IApplication
	{
		/// <summary>
		/// Gets the initial version of application.
		/// </summary>
		Version Version { get; }
		/// <summary>
		/// Gets the state of applictation.
		/// </summary>
		ApplicationState State { get; }
		/// <summary>
		/// Gets the operation mode of application.
		/// </summary>
		ApplicationOperatingMode OperatingMode { get; }
		/// <summary>
		/// Gets a maintenance staus of application.
		/// </summary>
		public bool IsMaintenance => OperatingMode == ApplicationOperatingMode.Maintenance;

		/// <summary>
		/// Gets fatal exception occured in applicatio.
		/// </summary>
		Exception RuntimeFailure { get; }
		/// <summary>
		/// Gets last service state message.
		/// </summary>
		string ServiceStateMessage { get; }
	}

}
