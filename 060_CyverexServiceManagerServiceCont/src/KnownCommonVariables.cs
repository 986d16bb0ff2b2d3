using System;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Defines known common variables.
	/// </summary>
	public static class KnownCommonVariables
	{
		/// <summary>
		/// Reflects system date and time.
		/// </summary>
		public const string DateTime = "DateTime";
		/// <summary>
		/// Name of the UTC variant of the DateTime variable.
		/// </summary>
		public const string UtcDateTime = "UtcDateTime";
	}
}
