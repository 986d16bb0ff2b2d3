/*
 * Declares read-only application details: a root endpoint, an application name and a company name.
 */
using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Schemes
{
    public interface IAppInfo
    {
        string RootEndpoint { get; }
        string AppName { get; }
        string CompanyName { get; }
    }
}
