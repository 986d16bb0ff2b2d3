using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.AspNetCore.Builder;

namespace Cyverex.ServiceManager.Alerting;

/// <summary>
///   Startup wiring for the alerting feature.
/// </summary>
public static class ApplicationBuilderExtension
{
  /// <summary>
  ///   Startup hook for the alerting services.
  /// </summary>
  /// <param name="builder">Application builder (returned as-is).</param>
  public static IApplicationBuilder UseAlertingServices (
    this IApplicationBuilder builder)
  {
    // Nothing is registered here; the hook exists so startup can call it alongside the other
    // feature hooks.
    return builder;
  }
}
