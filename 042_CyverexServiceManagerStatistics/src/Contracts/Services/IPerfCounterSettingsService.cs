/*
 * Declares the current perf counter settings, a check of whether a severity is enabled, and
 * asynchronous enable, disable and reconfigure steps.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
   public interface IPerfCounterSettingsService
   {
      perfCounterSettings Settings { get; }

      bool IsLevelEnabled(severity severity);

      Task EnableAsync();

      Task DisableAsync();

      Task ReconfigureAsync();
   }
}
