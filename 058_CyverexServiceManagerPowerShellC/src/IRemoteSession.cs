/*
 * Disposable wrapper that exposes an underlying session through the untyped BaseObject.
 */
#nullable enable

namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public interface IRemoteSession : IDisposable
	{
		object BaseObject { get; }
	}
}
