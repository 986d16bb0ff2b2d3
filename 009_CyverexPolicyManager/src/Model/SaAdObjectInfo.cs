/*
 * Adds four plainly serialized members to the stored-object core. It also adds read-only,
 * JsonIgnore'd properties that pull AD user attributes out of the "UserInfo" blob by numeric
 * string key. Most properties return a single value as is. A few combine or derive values: License
 * joins the license array, Domain cuts the UPN after '@', LicenseAppliedByGroup tests an array for
 * entries, and ManagerUpn falls back across three keys.
 */
using System;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Model
{
    #region Public.

    // Represents a common core for all AD replicated objects.
    public class SaAdObjectInfo : SaObjectInfo
    {
        /// <summary>
        /// Unlike the computed properties below, these four carry no JsonIgnore, so Newtonsoft
        /// serializes them as ordinary members beside the inherited Data.
        /// </summary>
        public Guid? OfficeGuid { get; set; }

        public long Flags { get; set; }

        public string Tag { get; set; }

        public Guid[] AdminUnits { get; set; }

        #region AD objectClass=user attributes.
        // 10:distinguishedName, <D_STR>
        [JsonIgnore]
        public string DistinguishedName => this.GetString("UserInfo", "10");

        // 36:userPrincipalName, <A_STR>
        [JsonIgnore]
        public string Upn => this.GetString("UserInfo", "36");

        // 8:department, <D_STR>
        [JsonIgnore]
        public string D => this.GetString("UserInfo", "8");

        // 33:physicalDeliveryOfficeName, <D_STR>
        [JsonIgnore]
        public string O => this.GetString("UserInfo", "33");

        // string list of whatever license ID have been assigned.
        [JsonIgnore]
        public string License
        {
            get
            {
                // Key "27" holds the license ID array. For example, ["x","y"] becomes "x,y". A
                // null array gives null rather than "". LicenseArray below returns the same array
                // unjoined.
                var assignedLicenseIdsStr = this.GetArray<string>("UserInfo", "27");
                return assignedLicenseIdsStr == null ? null : string.Join(",", assignedLicenseIdsStr);
            }
        }

        [JsonIgnore]
        public string Domain
        {
            get
            {
                string upn = Upn;
                if (upn == null)
                    return null;

                int at = upn.IndexOf('@');
                if (at != -1)
                    return upn.Substring(at + 1);
                return null;
            }
        }

        [JsonIgnore]
        public string[] LicenseArray => this.GetArray<string>("UserInfo", "27");

        // 3:c, <D_STR>
        [JsonIgnore]
        public string C => this.GetString("UserInfo", "3");

        // 5:co, <D_STR>
        [JsonIgnore]
        public string Co => this.GetString("UserInfo", "5");

        // 7:countryISOCode, <D_STR>
        [JsonIgnore]
        public string Country => this.GetString("UserInfo", "7");

        // 35:userAccountControl, <D_STR>
        [JsonIgnore]
        public long Uac => this.GetLong("UserInfo", "35");

        // 9:displayName, <D_STR>
        [JsonIgnore]
        public string DisplayName => this.GetString("UserInfo", "9");

        // 4:cn, <D_STR>
        [JsonIgnore]
        public string Cn => this.GetString("UserInfo", "4");

        #region Ext 1-15.
        // 11..25, <D_STR>
        [JsonIgnore]
        public string E1 => this.GetString("UserInfo", "11");

        /// <summary>
        /// The extension keys are not in E-number order. E1 reads "11", E2 through E9 read "18"
        /// through "25", and E10 through E15 read "12" through "17".
        /// </summary>
        [JsonIgnore]
        public string E2 => this.GetString("UserInfo", "18");

        [JsonIgnore]
        public string E3 => this.GetString("UserInfo", "19");

        [JsonIgnore]
        public string E4 => this.GetString("UserInfo", "20");

        [JsonIgnore]
        public string E5 => this.GetString("UserInfo", "21");

        [JsonIgnore]
        public string E6 => this.GetString("UserInfo", "22");

        [JsonIgnore]
        public string E7 => this.GetString("UserInfo", "23");

        [JsonIgnore]
        public string E8 => this.GetString("UserInfo", "24");

        [JsonIgnore]
        public string E9 => this.GetString("UserInfo", "25");

        [JsonIgnore]
        public string E10 => this.GetString("UserInfo", "12");

        [JsonIgnore]
        public string E11 => this.GetString("UserInfo", "13");

        [JsonIgnore]
        public string E12 => this.GetString("UserInfo", "14");

        [JsonIgnore]
        public string E13 => this.GetString("UserInfo", "15");

        [JsonIgnore]
        public string E14 => this.GetString("UserInfo", "16");

        [JsonIgnore]
        public string E15 => this.GetString("UserInfo", "17");

        #endregion  // Ext 1-15.

        [JsonIgnore]
        public DateTime? WhenCreated => this.GetNullDateTime("UserInfo", "37");

        [JsonIgnore]
        public string Manager => this.GetString("UserInfo", "28");

        [JsonIgnore]
        public bool LicenseAppliedByGroup
        {
            get
            {
                // True only when key "38" holds an array with at least one element; a null or
                // empty array gives false.
                var assignmentPaths = this.GetArray<string>("UserInfo", "38");
                return assignmentPaths != null && assignmentPaths.Length > 0;
            }
        }

        /// <summary>
        /// The first non-null of keys "32", "30" and "29" wins, tried in that order. An empty
        /// string at "32" is returned as is and stops the fallback.
        /// </summary>
        [JsonIgnore]
        public string ManagerUpn => this.GetString("UserInfo", "32") ?? this.GetString("UserInfo", "30") ?? this.GetString("UserInfo", "29");
        #endregion  // AD objectClass=user attributes.
    }
    #endregion  // Public.
}
