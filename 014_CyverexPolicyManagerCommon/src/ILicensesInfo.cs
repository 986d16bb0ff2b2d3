/*
 * WCF contract for licensing: list license info per extension, check whether freeware mode is on,
 * and apply a license string.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Collections.Generic;
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface ILicensesInfo
    {

        [OperationContract]
        List<LicenseExtensionInfo> GetLicensesInfo();

        [OperationContract]
        bool IsFreewareMode();

        [OperationContract]
        bool SetupLicense(string license);


    }
}
