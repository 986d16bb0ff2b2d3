namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// How to listen for updates.
/// </summary>
public enum NotificationMode
{
	/// <summary>
	/// Fetch data once.
	/// </summary>
	Off,

	/// <summary>
	/// Every <see cref="ListSchemeExtensions.PollingInterval">PollingInterval</see> milliseconds.
	/// </summary>
	Polling,

	/// <summary>
	/// Realtime data via Websockets.
	/// </summary>
	Websockets
}
