/*
 * WCF contract for module and diagnostics control: list modules and command definitions, switch
 * debug logging, design mode and session termination on or off, and read, send, download or clear
 * logs.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Collections.Generic;
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IModulesManager
    {
        [OperationContract]
        List<PmExtension> GetModules();
        /// <summary>
        /// The out errorInfo comes back in the reply message with the list, because WCF maps out
        /// parameters to response parts.
        /// </summary>
        [OperationContract]
        List<ComInfo> GetCommandsDef(bool getDefault, out string errorInfo);

        [OperationContract]

        DebugLogResult IsDebugLogEnabled();

        [OperationContract]
        bool EnableDisableDebugLog(bool enable, bool clearPreviousLog, string logLevel);


        [OperationContract]
        bool IsDesignModeEnabled();

        [OperationContract]
        bool EnableDisableDesignMode(bool enable);


        [OperationContract]
        string GetDebugLogPath();

        [OperationContract]
        DebugLogInfo GetDebugLogInfo();

        [OperationContract]
        bool SendDebugLogData(SendDebugLogData sendData);

        [OperationContract]
        DownloadDebugLog DownloadLog(string logFile);

        [OperationContract]
        bool ClearLogs();

        [OperationContract]
        bool IsTerminationEnabled();

        [OperationContract]
        bool EnableDisableSessionTermination(bool enable);

    }
}
