/*
 * Identifies a change-statistics notification source by its period. The base class lowercases the
 * ChangeStats enum name to form the id, and this class appends the period to it.
 */
namespace Cyverex.ServiceManager.Notifications.Contracts
{
    public class ChangeStatsNotificationSource : NotificationSource
    {
        readonly string strValue;

        public ChangeStatsNotificationSource(int period) : base(WellknownNotificationSources.ChangeStats.ToString())
        {
            this.Period = period;
            // For period 7 this caches "changestats:7". ToString, the string conversion and
            // hashing all use that value.
            this.strValue = $"{base.ToString()}:{this.Period}";
        }

        public int Period { get; }

        #region Helper methods (ToString, GetHashCode, etc.)

        public static implicit operator string(ChangeStatsNotificationSource p) => p.ToString();

        public override string ToString() => this.strValue;

        public override int GetHashCode() => this.strValue.GetHashCode();

        #endregion
    }
}
