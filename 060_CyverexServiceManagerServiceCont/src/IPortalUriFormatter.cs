/*
 * Builds portal links for objects, wizard actions, graph actions and media; object links may also
 * take a type and a request context.
 */
namespace Cyverex.ServiceManager.Service.Contracts
{
	public interface IPortalUriFormatter	
	{
		string FormatUrl(string objectPath, string objectType = null, RequestContext requestContext = null);
		string FormatWizardActionUrl(string objectPath);
		string FormatGraphActionUrl(string actionPath);
		string FormatMediaUrl(string objectPath);
	}
}
