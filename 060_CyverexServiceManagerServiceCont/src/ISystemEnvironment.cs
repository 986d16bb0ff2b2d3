using System;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for current machine environment.
	/// </summary>
	public interface ISystemEnvironment
	{
		/// <summary>
		/// Gets a service machine name.
		/// </summary>
		string HostName { get; }
		/// <summary>
		/// Gets a OS genuine id.
		/// </summary>
		string SystemId { get; }
		/// <summary>
		/// Gets an OS assembly version.
		/// </summary>
		Version OsVersion { get; }
	}

}
