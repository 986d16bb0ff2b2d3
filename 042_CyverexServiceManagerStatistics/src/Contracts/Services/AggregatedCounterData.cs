using System;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
   /// <summary>
   /// Class AggregatedCounterData.
   /// </summary>
   public class AggregatedCounterData
   {
      /// <summary>
      /// Initializes a new instance of the <see cref="AggregatedCounterData"/> class.
      /// </summary>
      /// <param name="name">The name of the counter.</param>
      public AggregatedCounterData(string name)
      {
         // First and last report times start equal, so a new counter has zero duration.
         FirstReportTime = DateTime.UtcNow;
         LastReportTime = FirstReportTime;
         Name = name;
      }

      /// <summary>
      /// Gets the first report time.
      /// </summary>
      /// <value>The first report time.</value>
      public DateTime FirstReportTime { get; }

      /// <summary>
      /// Gets or sets the last report time.
      /// </summary>
      /// <value>The last report time.</value>
      public DateTime LastReportTime;
      /// <summary>
      /// Gets or sets the total request count.
      /// </summary>
      /// <value>The total request count.</value>
      public long TotalRequestCount;
      /// <summary>
      /// Gets or sets the read request count.
      /// </summary>
      /// <value>The read request count.</value>
      public long ReadRequestCount;
      /// <summary>
      /// Gets or sets the create request count.
      /// </summary>
      /// <value>The create request count.</value>
      public long CreateRequestCount;
      /// <summary>
      /// Gets or sets the update request count.
      /// </summary>
      /// <value>The update request count.</value>
      public long UpdateRequestCount;
      /// <summary>
      /// Gets or sets the delete request count.
      /// </summary>
      /// <value>The delete request count.</value>
      public long DeleteRequestCount;
      /// <summary>
      /// Gets or sets the other request count.
      /// </summary>
      /// <value>The other request count.</value>
      public long OtherRequestCount;
      /// <summary>
      /// Gets or sets the time elapsed.
      /// </summary>
      /// <value>The time elapsed.</value>
      public TimeSpan TimeElapsed;
      /// <summary>
      /// Gets or sets the bytes processed.
      /// </summary>
      /// <value>The bytes processed.</value>
      public long BytesProcessed;
      /// <summary>
      /// Gets or sets the items processed.
      /// </summary>
      /// <value>The items processed.</value>
      public long ItemsProcessed;
      /// <summary>
      /// Gets or sets the level.
      /// </summary>
      /// <value>The level.</value>
      public int AggregationLevel;

      /// <summary>
      /// The name is fixed at construction.
      /// </summary>
      public string Name { get; }
   }
}
