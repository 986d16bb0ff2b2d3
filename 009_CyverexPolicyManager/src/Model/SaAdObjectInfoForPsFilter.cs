using Cyverex.PolicyManager.DB.ServiceAdoption;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Model
{
    // Provide a set of readily available properties to use in the PS filter. 
    // Right now just a selection of varitable sync Json atts.
    public class SaAdObjectInfoForPsFilter : SaAdObjectInfo
    {
        /// <summary>
        /// Lower-case names exposed for filter expressions that refer to attributes by these names.
        /// </summary>
        [JsonIgnore]
        public string department => D;

        [JsonIgnore]
        public string office => O;

        /// <summary>
        /// Reads only key "32". ManagerUpn on the base class also falls back to "30" and "29".
        /// </summary>
        [JsonIgnore]
        public string managerupn => this.GetString("UserInfo", "32");

        [JsonIgnore]
        public string city => C;

        [JsonIgnore]
        public string company => Co;

        [JsonIgnore]
        public string parentCanonicalName => this.GetString("UserInfo", "34");
    }
}
