using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
using System;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for time zone helper.
	/// </summary>
	public interface ITimeZones
	{
		/// <summary>
		/// Gets a current time zone.
		/// </summary>
		timeZoneInfo GetCurrent();
		/// <summary>
		/// Gets all time zones.
		/// </summary>
		timeZoneInfo[] GetInstalled();
		/// <summary>
		/// Gets a time zone by name.
		/// </summary>
		timeZoneInfo Get(string nameOrOffset);
		/// <summary>
		/// Gets a time zone offset timespan.
		/// </summary>
		/// <param name="nameOrOffset">Target name or offset string.</param>
		TimeSpan GetOffsetSpan(string nameOrOffset);
		/// <summary>
		/// Gets an offset with opposite sign.
		/// </summary>
		/// <param name="nameOrOffset">Specifies an offset name or string.</param>
		/// <returns></returns>
		string GetNegatedOffset(string nameOrOffset);
	}
}
