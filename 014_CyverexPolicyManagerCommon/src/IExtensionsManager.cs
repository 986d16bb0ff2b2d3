/*
 * WCF contract for extension data: read all entries, save one, create an empty one that returns a
 * string, force a reload, and get raw credentials for a given string.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Collections.Generic;
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IExtensionsManager
    {

        [OperationContract]
        List<ExtensionContentData> GetExtensionsData();

        [OperationContract]
        bool SaveExtensionsData(ExtensionContentData extData);


        [OperationContract]
        string CreateEmptyExtensionData(ExtensionContentData extData);


        [OperationContract]
        void EnforceReloadExtensions();

        [OperationContract]
        string GetRawCredentials(string epwd);


    }
}
