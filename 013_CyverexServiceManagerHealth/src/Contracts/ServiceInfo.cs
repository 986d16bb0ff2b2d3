/*
 * Plain container with the same three names as the service health check's data keys.
 */
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Health.Contracts
{
    public class ServiceInfo
    {
        public string UiScheme { get; set; }
        public string CertificateError { get; set; }
        public ApiAccessState ApiState { get; set; }
    }
}
