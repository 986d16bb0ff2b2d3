/*
 * Exception whose message names the path that timed out while fetching data.
 */
using System;

namespace Cyverex.Plugins.Telemetry
{
    class TimeoutElapsedException : Exception
    {
        public TimeoutElapsedException(string path)
            : base($"Timeout occurred obtaining data from {path}")
        {
        }
    }
}
