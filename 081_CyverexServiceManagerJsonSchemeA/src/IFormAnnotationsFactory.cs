/*
 * Factory contract that picks a form annotations service for admin or non-admin UI.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts
{
    public interface IFormAnnotationsFactory
    {
        IFormAnnotationsService GetService(bool isAdminUI);
    }
}
