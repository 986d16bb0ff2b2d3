/*
 * String constants naming the variable scopes: response, storage, view, local storage, session
 * storage and token.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Actions;

public static class Variables
{
	public const string Response = "response";
	public const string Storage = "storage";
	public const string View = "view";
	public const string LocalStorage = "localStorage";
	public const string SessionStorage = "sessionStorage";
	public const string Token = "token";
}
