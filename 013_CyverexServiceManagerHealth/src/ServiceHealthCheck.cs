/*
 * Reports whether the service is ready. The result is Healthy only when the API access state is
 * Started and Unhealthy otherwise. The data carries the UI scheme version and the API state. When
 * the certificate check is enabled in the authority settings and finds no matching name, the data
 * also carries a certificate error text. That check compares the certificate's DNS names with the
 * machine name and the host name from the system environment, ignoring case.
 */
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Health
{
    public class ServiceHealthCheck : IHealthCheck
    {
        private readonly ICertificateService certificateService;
        private readonly IWebApplicationInfo webAppication;
        private readonly IOptions<Authorization.Contracts.AuthoritySettings> authoritySettings;
        private readonly ISystemEnvironment systemEnvironment;
        private readonly IApiAccessCheck apiAccessCheck;
        private readonly log4net.ILog logger;

        public ServiceHealthCheck(IApiAccessCheck apiAccessCheck,
                                  ISystemEnvironment systemEnvironment,
                                  ICertificateService certificateService,
                                  IWebApplicationInfo webAppication,
                                  IOptions<Authorization.Contracts.AuthoritySettings> authoritySettings,
                                  log4net.ILog logger)
        {
            this.logger = logger;
            this.apiAccessCheck = apiAccessCheck;
            this.authoritySettings = authoritySettings;
            this.certificateService = certificateService;
            this.webAppication = webAppication;
            this.systemEnvironment = systemEnvironment;
        }

        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            // Read once; both the data entry and the status decision below use this same value.
            var stateInfo = apiAccessCheck.GetApiState();

            var data = new Dictionary<string, object>
            {
                { "UiScheme", webAppication.JsonShemeVersion },
                { "ApiState", stateInfo }
            };

            var certificateError = this.CheckCertificate();
            // The key is added only when there is an error text, so a passing or disabled
            // certificate check leaves it out of the report.
            if (!string.IsNullOrWhiteSpace(certificateError))
            {
                data["CertificateError"] = certificateError;
            }

            return Task.FromResult(new HealthCheckResult(
                  status: stateInfo.State == ApplicationState.Started ? HealthStatus.Healthy : HealthStatus.Unhealthy,
                  description: "Reports degraded status if service not ready",
                  exception: null,
                  data: new System.Collections.ObjectModel.ReadOnlyDictionary<string, object>(data)));
        }

        private string CheckCertificate()
        {
            // A disabled check returns null, which the caller treats as no error.
            if (!authoritySettings.Value.CertificateCheck)
            {
                return null;
            }
            // Two candidate names: the local machine name and the host name from the system
            // environment; either one matching a certificate DNS name is enough.
            var machineName = new[] { Environment.MachineName, systemEnvironment.HostName };
            var dnsNames = certificateService.GetCertficateDnsNames();

            logger.DebugFormat("Certificate check. \nHost names: {0}\nSubjects: {1}", string.Join(",", machineName), string.Join(",", dnsNames));

            // One shared name, compared ignoring case, passes. For example, machine "SRV1" with
            // DNS names {"srv1", "other"} gives null, while no overlap gives the invalid-name
            // error text.
            var res = !dnsNames.Intersect(machineName, StringComparer.OrdinalIgnoreCase).Any() ? Errors.Certificate_CommonNameInvalid : null;
            if (string.IsNullOrWhiteSpace(res))
            {
                logger.DebugFormat("Certificate is ok.");
            }
            else
            {
                logger.DebugFormat("Certificate is invalid: " + res);
            }
            return res;
        }
    }
}
