/*
 * Logs an exception's extracted error response details at Error level, and logs nothing when those
 * details are null or empty.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Client
{
  public static class LogExtensions
  {
    public static async Task LogErrorResponseContentAsync(this ILog log, Exception exception)
    {
      var errors = await exception.GetErrorDetailsStringAsync();
      if (!string.IsNullOrEmpty(errors))
      {
        log.Error("Error response content: " + errors);
      }
    }
  }
}
