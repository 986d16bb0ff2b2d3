/*
 * Maps the readiness endpoint at /health/ready. It runs only the checks tagged "ready" and writes
 * their report through HealthCheckUtils.WriteResponseAsync. Because it calls UseEndpoints, routing
 * has to be set up in the pipeline before this extension is used.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyverex.ServiceManager.Health.Extentions
{
    public static class ApplicationBuilderExtension
    {
        public static Microsoft.AspNetCore.Builder.IApplicationBuilder UseHealths(this Microsoft.AspNetCore.Builder.IApplicationBuilder app)
        {
            app.UseEndpoints(endpoints =>
            {

                _ = endpoints.MapHealthChecks("/health/ready", new HealthCheckOptions()
                {
                    Predicate = (check) => check.Tags.Contains("ready"),
                    ResponseWriter = HealthCheckUtils.WriteResponseAsync,
                    ResultStatusCodes =
                      {
                          [Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus.Healthy] = StatusCodes.Status200OK,
                          [Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus.Degraded] = StatusCodes.Status200OK,
                          [Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus.Unhealthy] = StatusCodes.Status200OK,
                      }
                });
            });

            return app;
        }
    }
}
