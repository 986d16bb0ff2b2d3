/*
 * Declares one asynchronous lookup that returns the performance counter data of the record at a
 * given request path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
   /// <summary>
   /// The execution record counter service.
   /// </summary>
   public interface IExecutionRecordCountersService
   {
      Task<IEnumerable<performanceCounterData>> GetRecordCountersAsync(IRequestPath recordPath);
   }
}
