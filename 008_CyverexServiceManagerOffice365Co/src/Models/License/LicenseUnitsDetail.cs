using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.License
{
    //https://docs.microsoft.com/en-us/graph/api/resources/licensedetails?view=graph-rest-beta
    public class LicenseUnitsDetail : GraphObject
    {
        //The number of units that are enabled.
        public int? enabled { get { return GetMember<int?>(); } set { SetMember(value); } }

        //The number of units that are suspended.
        public int? suspended { get { return GetMember<int?>(); } set { SetMember(value); } }

        //The number of units that are in warning status.
        public int? warning { get { return GetMember<int?>(); } set { SetMember(value); } }
    }
}
