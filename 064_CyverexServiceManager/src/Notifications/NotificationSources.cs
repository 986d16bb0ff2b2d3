/*
 * Keeps the registry of notification sources. Fixed sources are stored by their ToString key in a
 * dictionary filled by Register and RegisterGeneric. Change-stats sources whose period depends on
 * the user's time-zone offset are created on demand in a concurrent dictionary. Get and
 * GetChangeStats look up one source and throw InvalidSubscriptionException on a miss. The GetAll
 * overloads return array snapshots of both collections combined.
 */
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Notifications.Contracts.Exceptions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Notifications
{
    internal class NotificationSources : INotificationSources
    {
        private readonly ILogger<NotificationSources> log;

        /// <summary>
        /// Written only by the Register methods; every other method only reads it.
        /// </summary>
        private readonly Dictionary<string, NotificationSource> notificationSources = new();

        /// <summary>
        /// Grows with each new period/offset pair requested, and no method here removes entries.
        /// </summary>
        private ConcurrentDictionary<string, TimeZoneDependantNotificationSource> timezoneDependantNotificationSources = new();

        public static readonly string ChangeStatsNotificationSource = nameof(WellknownNotificationSources.ChangeStats).ToLowerInvariant();

        public NotificationSources(ILogger<NotificationSources> log)
        {
            this.log = log;
        }

        public void Register(string sourceName, string objectType)
        {
            // A "ChangeStats" registration, in any casing, is expanded into per-period sources
            // instead of a single source.
            if (sourceName.Equals(ChangeStatsNotificationSource, StringComparison.OrdinalIgnoreCase))
            {
                RegisterChangeStats();
                return;
            }

            log.LogInformation("Register notification source. sourceName:" + sourceName);

            var source = new NotificationSource(sourceName, objectType, false);

            // The indexer replaces any source already stored under the same key, so duplicate
            // registrations keep the last one.
            notificationSources[source.ToString()] = source;
        }

        public void RegisterGeneric(string sourceName, string objectType)
        {
            log.LogInformation("Register generic notification source. sourceName:" + sourceName);

            var source = new NotificationSource(sourceName, objectType, true);

            notificationSources[source.ToString()] = source;
        }

        public NotificationSource Get(string source)
        {
            // A probe source built from the name alone becomes the string key through an implicit
            // conversion. A miss throws rather than returning null.
            notificationSources.TryGetValue(new NotificationSource(source, null, false), out NotificationSource notificationSource);

            if (notificationSource is null)
                throw new InvalidSubscriptionException("Unable to find subscription source: " + source);

            return notificationSource;
        }

        public ChangeStatsNotificationSource GetChangeStats(int period, int timezoneOffset)
        {
            NotificationSource notificationSource = null;

            // Periods above 1 depend on the time zone and are built on demand, so period 7 with
            // offset 120 adds an entry the first time it is asked for. Periods of 1 or less must
            // already be registered.
            if (period > 1)
            {
                var source = new TimeZoneDependantNotificationSource(period, timezoneOffset);

                var key = source.ToString();

                if (!timezoneDependantNotificationSources.ContainsKey(key))
                {
                    timezoneDependantNotificationSources.TryAdd(key, source);
                }

                // The returned object is the newly built source, even when an equal key was
                // already stored.
                notificationSource = source;
            }
            else
            {
                // This throws if the period is not among the registered time-zone-independent
                // periods.
                notificationSources.TryGetValue(new ChangeStatsNotificationSource(period), out notificationSource);

                if (notificationSource is null)
                    throw new InvalidSubscriptionException($"Unable to find subscription source: {ChangeStatsNotificationSource}, period: {period}, timezone: {timezoneOffset}");
            }

            // The as cast yields null if the stored source is not a ChangeStatsNotificationSource.
            return notificationSource as ChangeStatsNotificationSource;
        }

        public IEnumerable<NotificationSource> GetUsersTimezoneDependantNotificationSources(int timezoneOffset)
        {
            // Avoid duplicate keys
            return new HashSet<NotificationSource>(
                notificationSources.Values.Concat(
                    WellknownNotificationParameters.TimeZoneDependantChangeStatsPeriods.Select(t =>
                    {
                        var period = new TimeZoneDependantNotificationSource(t, timezoneOffset);
                        // This side effect runs while the HashSet enumerates, so every period for
                        // this offset becomes visible to GetAll. TryAdd keeps an existing entry.
                        timezoneDependantNotificationSources.TryAdd(period, period);
                        return period;
                    })));
        }

        /// <summary>
        /// Ids are compared case-insensitively. ToArray takes a snapshot, so later additions do not
        /// show up in the result.
        /// </summary>
        public IEnumerable<NotificationSource> GetAll(string id) =>
            notificationSources.Values.Concat(timezoneDependantNotificationSources.Values)
                .Where(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();

        public IEnumerable<NotificationSource> GetAll() =>
            notificationSources.Values.Concat(timezoneDependantNotificationSources.Values).ToArray();

        private void RegisterChangeStats()
        {
            // One source is stored per time-zone-independent period, each keyed by its own
            // ToString.
            foreach (var period in WellknownNotificationParameters.TimeZoneIndependantChangeStatsPeriods)
            {
                log.LogInformation($"Register notification source. {nameof(ChangeStatsNotificationSource)}:{period}");
                var source = new ChangeStatsNotificationSource(period);
                notificationSources[source.ToString()] = source;
            }
        }
    }
}
