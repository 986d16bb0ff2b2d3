/*
 * A performance counter that does nothing: processed counts are discarded and disposal has no
 * effect, so callers can always hold a non-null counter.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;

namespace Cyverex.ServiceManager.Statistics
{
    public class NullPerfCounter : IPerfCounter, IDisposable
    {
        #region Constructors
        /// <summary>
        /// Protected, so outside code gets an instance through Instance or a subclass.
        /// </summary>
        protected NullPerfCounter()
        {
        }
        #endregion

        #region Properties
        public static NullPerfCounter Instance = new NullPerfCounter();

        #endregion
        #region Methods

        public void AddProcessedItems(long count)
        {
        }

        public void AddProcessedBytes(long count)
        {
        }

        /// <summary>
        /// Reports TimeSpan.MinValue rather than zero, since no time is measured.
        /// </summary>
        public TimeSpan TimeElapsed => TimeSpan.MinValue;

        public void Dispose()
        {
        }
        #endregion
    }
}
