/*
 * Identifies a notification source by a lowercased id, with an optional type and a generic flag.
 * Only the id drives its string form and hash code.
 */
namespace Cyverex.ServiceManager.Notifications.Contracts
{
    /// <summary>
    ///   Represents a notification source.
    /// </summary>
    public class NotificationSource
    {
        public NotificationSource(string id, string? type = default, bool generic = false)
        {
            // Invariant lowercasing gives "Jobs" and "JOBS" the same string and hash in any
            // culture.
            this.Id = id.ToLowerInvariant();
            this.Type = type;
            this.Generic = generic;
        }

        public string Id { get; }

        public string? Type { get; }

        public bool Generic { get; }

        #region Helper methods (ToString, GetHashCode, etc.)

        public static implicit operator string(NotificationSource p) => p.ToString();

        public override string ToString() => this.Id;

        public override int GetHashCode() => this.Id.GetHashCode();

        #endregion
    }
}
