/*
 * Describes a time window around a change as separate low and upper offsets and produces widened
 * copies. Every operation returns a new TimeFrame and leaves the original unchanged. Multipliers
 * taken from MatcherSettings set how far the window may be widened.
 */
using System;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class TimeFrame
    {
        public TimeFrame(MatcherSettings matcherSettings)
            : this(matcherSettings.LowChangeOffset, matcherSettings.UpperChangeOffset, matcherSettings.MaxFrameMultiplier, matcherSettings.MaxExternalFrameMultiplier)
        {
        }

        private TimeFrame(TimeSpan low, TimeSpan upper, int maxMultiplier, int maxExternalMultiplier)
        {
            LowOffset = low;
            UpperOffset = upper;
            MaxMultiplier = maxMultiplier;
            // The external multiplier is never below the normal one; for example, 3 and 1 give 3.
            MaxExternalMultiplier = Math.Max(maxMultiplier, maxExternalMultiplier);
        }

        public TimeSpan LowOffset { get; set; }
        public TimeSpan UpperOffset { get; set; }
        public int MaxMultiplier { get; set; }
        public int MaxExternalMultiplier { get; set; } = 1;
        /// <summary>
        /// The larger of the two offsets; for example, 20s and 45s give 45s.
        /// </summary>
        public TimeSpan Offset { get { return new TimeSpan(Math.Max(LowOffset.Ticks, UpperOffset.Ticks)); } }

        /// <summary>
        /// Factors of 1 or less return an unchanged copy, so the window never shrinks; a factor of
        /// 2.5 turns 20s offsets into 50s.
        /// </summary>
        public TimeFrame Multiply(double value)
        {
            if (value > 1)
            {
                return Copy(MultiplySpan(LowOffset, value), MultiplySpan(UpperOffset, value));
            }
            return Copy();
        }

        public TimeFrame WithMaxExternalLow()
        {
            // Widens only the low side; a multiplier of 0 or less is treated as 1, which leaves
            // the window unchanged.
            return MultiplyLow(Math.Max(1, MaxExternalMultiplier));
        }

        public TimeFrame WithMaxMultiplier()
        {
            return Multiply(Math.Max(1, MaxMultiplier));
        }

        public TimeFrame WithExternalMultiplier()
        {
            return Multiply(Math.Max(1, MaxExternalMultiplier));
        }

        public TimeFrame MultiplyLow(double value)
        {
            if (value > 1)
            {
                return Copy(MultiplySpan(LowOffset, value), UpperOffset);
            }
            return Copy();
        }

        private TimeFrame Copy(TimeSpan low, TimeSpan upper)
        {
            return new TimeFrame(low, upper, MaxMultiplier, MaxExternalMultiplier);
        }

        private TimeFrame Copy()
        {
            return new TimeFrame(LowOffset, UpperOffset, MaxMultiplier, MaxExternalMultiplier);
        }

        private TimeSpan MultiplySpan(TimeSpan span, double value)
        {
            return new TimeSpan((long)(span.Ticks * value));
        }
    }
}
