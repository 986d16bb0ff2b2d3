/*
 * Extends the change-statistics source with a time zone offset appended to its string form.
 * Sources with the same period but different offsets therefore get distinct strings and hash
 * codes.
 */
namespace Cyverex.ServiceManager.Notifications.Contracts
{
    public class TimeZoneDependantNotificationSource : ChangeStatsNotificationSource
    {
        readonly string strValue;
        public TimeZoneDependantNotificationSource(int period, int timeZoneOffset) : base(period)
        {
            this.TimeZoneOffset = timeZoneOffset;
            // base.ToString() returns the parent's cached value, so period 30 with offset 120
            // gives "changestats:30:120".
            this.strValue = $"{base.ToString()}:{this.TimeZoneOffset}";
        }

        public int TimeZoneOffset { get; }

        #region Helper methods (ToString, GetHashCode, etc.)

        public static implicit operator string(TimeZoneDependantNotificationSource p) => p.ToString();

        public override string ToString() => this.strValue;

        public override int GetHashCode() => this.strValue.GetHashCode();

        #endregion
    }
}
