/*
 * Exposes usage readings of a directory object as read-only typed values. Each value is pulled on
 * demand from the base class's section/key lookups or from GetUserInfo. All are marked JsonIgnore,
 * so Newtonsoft.Json leaves them out when serializing.
 */
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Newtonsoft.Json;

using System;

namespace Cyverex.PolicyManager.Model
{
    public sealed class SaUsageObjectInfo : SaAdObjectInfo
    {
        [JsonIgnore]
        public DateTime? EOLL => this.GetNullDateTime("SvcUsg", "exchLL");
        [JsonIgnore]
        public DateTime? SkLL => this.GetNullDateTime("SvcUsg", "skpLL");
        [JsonIgnore]
        public DateTime? OnLL => this.GetNullDateTime("SvcUsg", "odLL");
        [JsonIgnore]
        public DateTime? ShLL => this.GetNullDateTime("SvcUsg", "spLL");
        [JsonIgnore]
        public DateTime? YmLL => this.GetNullDateTime("SvcUsg", "ymLL");
        [JsonIgnore]
        public DateTime? TmLL => this.GetNullDateTime("SvcUsg", "tmLL");
        /// <summary>
        /// Sum of the five ProPlus counts. For example, win 2, mac 1 and the rest 0 give 3. Every
        /// term is read again on each access.
        /// </summary>
        [JsonIgnore]
        public Int64 Act => this.AAnd + this.AiOS + this.AW10 + this.AMac + this.AWin;
        [JsonIgnore]
        public DateTime? ActLast => this.GetNullDateTime("ProPlus", "lastAct");
        [JsonIgnore]
        public Int64 AWin => this.GetLong("ProPlus", "win");
        [JsonIgnore]
        public Int64 AMac => this.GetLong("ProPlus", "mac");
        [JsonIgnore]
        public Int64 AW10 => this.GetLong("ProPlus", "win10Mob");
        [JsonIgnore]
        public Int64 AiOS => this.GetLong("ProPlus", "ios");
        [JsonIgnore]
        public Int64 AAnd => this.GetLong("ProPlus", "andrd");

        [JsonIgnore]
        public AssignedLicense[] AssignedLicenses
        {
            get
            {
                // Returns null when GetUserInfo returns null. Otherwise it returns the array that
                // GetAssignedLicenseArray gives for "39".
                var a = this.GetUserInfo();
                if (a == null)
                    return null;
                else
                    return a.GetAssignedLicenseArray("39");
            }
        }

        [JsonIgnore]
        public AssignedPlan[] AssignedPlans
        {
            get
            {
                // Uses the same null guard as AssignedLicenses, passing "1" to
                // GetAssignedPlanArray.
                var a = this.GetUserInfo();
                if (a == null)
                    return null;
                else
                    return a.GetAssignedPlanArray("1");
            }
        }
    }
}
