/*
 * Wraps the operating system's time zone list. The constructor snapshots it once, both as native
 * TimeZoneInfo objects and as schema records whose utcOffset reads like "+05:30" or "-03:00". Get
 * resolves a name, id or offset against the records, and GetOffsetSpan maps the chosen record back
 * to its native zone by id to get the base offset. A lookup that matches nothing throws
 * NotFoundException.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
using System;
using System.Linq;
using log4net;
using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Service
{
  public class TimeZones : ITimeZones
  {
    private readonly ILog logger;
    private readonly timeZoneInfo[] zones;
    /// <summary>
    /// Same order and ids as zones; GetOffsetSpan finds the native zone by matching the record's
    /// id.
    /// </summary>
    private readonly TimeZoneInfo[] nativeZones;

    public TimeZones(ILog logger)
    {
      this.logger = logger;
      // Read once, so zones installed after construction are not seen by this instance.
      nativeZones = TimeZoneInfo.GetSystemTimeZones().ToArray();
      zones = nativeZones.Select(z => new timeZoneInfo
      {
        id = z.Id,
        displayName = z.DisplayName,
        standardName = z.StandardName,
        daylightName = z.DaylightName,
        utcOffset = this.FormatOffset(z.BaseUtcOffset)
      }).ToArray();
    }

    public timeZoneInfo GetCurrent()
    {
      var id = TimeZoneInfo.Local.Id;
      return this.Get(id);
    }

    public timeZoneInfo[] GetInstalled()
    {
      return this.zones;
    }

    /// <summary>
    /// The first record in list order wins when it matches on offset, standard name or display name
    /// (both case-insensitive) or exact id. Many zones share an offset, so an offset such as
    /// "+01:00" returns the first listed zone with it.
    /// </summary>
    public timeZoneInfo Get(string nameOrOffset)
    {
      if(string.IsNullOrEmpty(nameOrOffset))
        return this.GetCurrent();

      var zone = this.zones.FirstOrDefault(z => z.utcOffset == nameOrOffset || nameOrOffset.Equals(z.standardName, StringComparison.OrdinalIgnoreCase) || nameOrOffset.Equals(z.displayName, StringComparison.OrdinalIgnoreCase) || nameOrOffset == z.id);

      // A bare offset such as "05:30" is retried as "+05:30"; negative offsets must carry their
      // sign, and "5:30" never matches because hours always have two digits.
      if (zone == null && !nameOrOffset.StartsWith('+') && !nameOrOffset.StartsWith('-'))
      {
        string utcOffset = '+' + nameOrOffset;
        zone = this.zones.FirstOrDefault(z => z.utcOffset == utcOffset);
      }

      if (zone == null)
        throw new NotFoundException(Errors.Config_TimeZoneNotFound, nameOrOffset);

      return zone;
    }

    /// <summary>
    /// BaseUtcOffset is the standard offset, with no daylight saving adjustment.
    /// </summary>
    public TimeSpan GetOffsetSpan(string nameOrOffset)
    {
      var zone = this.Get(nameOrOffset);
      var native = this.nativeZones.FirstOrDefault(n => n.Id == zone.id);

      if (native == null)
        throw new NotFoundException(Errors.Config_TimeZoneNotFound, nameOrOffset);

      return native.BaseUtcOffset;
    }

    /// <summary>
    /// For a zone at "+05:30" the span -5:30 is formatted as "-05:30".
    /// </summary>
    public string GetNegatedOffset(string nameOrOffset)
    {
      return this.FormatOffset(this.GetOffsetSpan(nameOrOffset).Negate());
    }

    /// <summary>
    /// A negative span is negated first so the sign appears once in front: -3:30 becomes "-03:30",
    /// not "-03:-30".
    /// </summary>
    private string FormatOffset(TimeSpan span)
    {
      string offset;
      if (span.Ticks < 0) {
        span = span.Negate();
        offset = "-" + span.Hours.ToString("D2") + ":" + span.Minutes.ToString("D2");
      } else {
        offset = "+" + span.Hours.ToString("D2") + ":" + span.Minutes.ToString("D2");
      }
      return offset;
    }
  }
}
