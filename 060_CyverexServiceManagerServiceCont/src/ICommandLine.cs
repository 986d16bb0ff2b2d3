namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Common shared interface to handle command line operations.
	/// </summary>
	public interface ICommandLine
	{
		/// <summary>
		/// Null until Update is called with a service name.
		/// </summary>
		string ServiceName { get; }
		/// <summary>
		/// Gets an origin CLR string array.
		/// </summary>
		string[] Args { get; }
		/// <summary>
		/// Updates current command line from specific arguments.
		/// </summary>
		/// <param name="args">Specifies an origin command line.</param>
		/// <param name="serviceName">Specifies a current service name.</param>
		void Update(string[] args, string serviceName = null);
		/// <summary>
		/// Checks command line for argument by name.
		/// </summary>
		/// <param name="arg">Specifies an argument name.</param>
		bool IsSpecified(string arg);
		/// <summary>
		/// Gets an argument value.
		/// </summary>
		/// <param name="arg">Specifies an argument name.</param>
		string GetValue(string arg);
	}
}
