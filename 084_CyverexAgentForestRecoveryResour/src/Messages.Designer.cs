namespace Cyverex.Agent.ForestRecovery.Resources {
    using System;
    
    
    /// <summary>
    ///   Uma classe de recurso de tipo de exemplo com localidade forte e etc., que faz o pesquisa para cadeias de caracteres localizadas.
    /// </summary>
    // Esta classe foi gerada automaticamente pela classe StronglyTypedResourceBuilder
    // através de uma ferramenta como ResGen ou Visual Studio.
    // Para adicionar ou remover um associado, edite o arquivo .ResX e execute ResGen novamente
    // com a opção /str, ou recrie o projeto VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Messages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Messages() {
        }
        
        /// <summary>
        ///   Retorna a instância de ResourceManager armazenada em cache usada por essa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cyverex.Agent.ForestRecovery.Resources.Messages", typeof(Messages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Substitui a propriedade CurrentUICulture do thread atual para todas as
        ///   pesquisas de recursos usando esta classe de recurso de tipo forte.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Action - Started Active Directory.
        /// </summary>
        public static string Action_ActiveDirectoryStarted {
            get {
                return ResourceManager.GetString("Action_ActiveDirectoryStarted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Backup file successfully closed..
        /// </summary>
        public static string Action_BackupClosed {
            get {
                return ResourceManager.GetString("Action_BackupClosed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Backup file successfully decrypted..
        /// </summary>
        public static string Action_BackupDecrypted {
            get {
                return ResourceManager.GetString("Action_BackupDecrypted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Backup file encryption started..
        /// </summary>
        public static string Action_BackupEncrypting {
            get {
                return ResourceManager.GetString("Action_BackupEncrypting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a The specified backup file was already downloaded and will not be downloaded again. Path: {0}.
        /// </summary>
        public static string Action_BackupFileAlreadyExists {
            get {
                return ResourceManager.GetString("Action_BackupFileAlreadyExists", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Backup file successfully downloaded: {0}.
        /// </summary>
        public static string Action_BackupFileDownloaded {
            get {
                return ResourceManager.GetString("Action_BackupFileDownloaded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Backup file information file successfully read..
        /// </summary>
        public static string Action_BackupInfoRead {
            get {
                return ResourceManager.GetString("Action_BackupInfoRead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Opening the backup file {0}.
        /// </summary>
        public static string Action_BackupOpen {
            get {
                return ResourceManager.GetString("Action_BackupOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Backup source validation successfully completed..
        /// </summary>
        public static string Action_BackupValidated {
            get {
                return ResourceManager.GetString("Action_BackupValidated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Backup source validation failed..
        /// </summary>
        public static string Action_BackupValidationFailed {
            get {
                return ResourceManager.GetString("Action_BackupValidationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Check isolation operation succeeded..
        /// </summary>
        public static string Action_CheckIsolationCompleted {
            get {
                return ResourceManager.GetString("Action_CheckIsolationCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Check isolation operation failed. DNS: {0}, Netbios: {1}..
        /// </summary>
        public static string Action_CheckIsolationFailed {
            get {
                return ResourceManager.GetString("Action_CheckIsolationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Cleanup successfully completed..
        /// </summary>
        public static string Action_CleanupCompleted {
            get {
                return ResourceManager.GetString("Action_CleanupCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Computer password successfully reset..
        /// </summary>
        public static string Action_ComputerPasswordReset {
            get {
                return ResourceManager.GetString("Action_ComputerPasswordReset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Computer was renamed to {0}..
        /// </summary>
        public static string Action_ComputerRenamed {
            get {
                return ResourceManager.GetString("Action_ComputerRenamed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Directory databse successfully copied..
        /// </summary>
        public static string Action_DatabaseCopied {
            get {
                return ResourceManager.GetString("Action_DatabaseCopied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Directory database successfully updated..
        /// </summary>
        public static string Action_DatabaseUpdated {
            get {
                return ResourceManager.GetString("Action_DatabaseUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a NetBIOS successfully disabled..
        /// </summary>
        public static string Action_DisableNetBIOS {
            get {
                return ResourceManager.GetString("Action_DisableNetBIOS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Active Directory replication successfully disabled..
        /// </summary>
        public static string Action_DisableReplication {
            get {
                return ResourceManager.GetString("Action_DisableReplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Windows Update successfully disabled..
        /// </summary>
        public static string Action_DisableWindowsUpdate {
            get {
                return ResourceManager.GetString("Action_DisableWindowsUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a DNS cleanup and name update successfully completed..
        /// </summary>
        public static string Action_DnsCleanupAndUpdateCompleted {
            get {
                return ResourceManager.GetString("Action_DnsCleanupAndUpdateCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a DNS cleanup and name update completed with some errors..
        /// </summary>
        public static string Action_DnsCleanupAndUpdateCompletedWithErrors {
            get {
                return ResourceManager.GetString("Action_DnsCleanupAndUpdateCompletedWithErrors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Starting DNS cleanup and update..
        /// </summary>
        public static string Action_DnsCleanupAndUpdateStarted {
            get {
                return ResourceManager.GetString("Action_DnsCleanupAndUpdateStarted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a DNS server {0} is reachable..
        /// </summary>
        public static string Action_DNSServerAvailable {
            get {
                return ResourceManager.GetString("Action_DNSServerAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a DNS server {0} is not reachable, an error was returned..
        /// </summary>
        public static string Action_DNSServerFailedToConnect {
            get {
                return ResourceManager.GetString("Action_DNSServerFailedToConnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a DNS server settings successfully reset..
        /// </summary>
        public static string Action_DNSServerNotAvailable {
            get {
                return ResourceManager.GetString("Action_DNSServerNotAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Connecting to the DNS server...
        /// </summary>
        public static string Action_DnsTryToConnect {
            get {
                return ResourceManager.GetString("Action_DnsTryToConnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Restarting the DNS server...
        /// </summary>
        public static string Action_DnsTryToRestart {
            get {
                return ResourceManager.GetString("Action_DnsTryToRestart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a DNS database successfully updated..
        /// </summary>
        public static string Action_DNTUpdated {
            get {
                return ResourceManager.GetString("Action_DNTUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Active Directory replication successfully enabled..
        /// </summary>
        public static string Action_EnableReplication {
            get {
                return ResourceManager.GetString("Action_EnableReplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Windows Update successfully enabled..
        /// </summary>
        public static string Action_EnableWindowsUpdate {
            get {
                return ResourceManager.GetString("Action_EnableWindowsUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Free space info successfully verified..
        /// </summary>
        public static string Action_FreeSpaceVerified {
            get {
                return ResourceManager.GetString("Action_FreeSpaceVerified", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Global catalog successfully disabled..
        /// </summary>
        public static string Action_GlobalCatalogDisabled {
            get {
                return ResourceManager.GetString("Action_GlobalCatalogDisabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Global catalog successfully enabled..
        /// </summary>
        public static string Action_GlobalCatalogEnabled {
            get {
                return ResourceManager.GetString("Action_GlobalCatalogEnabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Hash successfully updated..
        /// </summary>
        public static string Action_HashUpdated {
            get {
                return ResourceManager.GetString("Action_HashUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Host info get successfully completed..
        /// </summary>
        public static string Action_HostInfoCompleted {
            get {
                return ResourceManager.GetString("Action_HostInfoCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Isolation network environment has successfully been checked via DNS name {0}..
        /// </summary>
        public static string Action_IsolationDnsNameResolved {
            get {
                return ResourceManager.GetString("Action_IsolationDnsNameResolved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Isolation network environment has successfully been checked via NetBIOS name {0}..
        /// </summary>
        public static string Action_IsolationNetbiosNameResolved {
            get {
                return ResourceManager.GetString("Action_IsolationNetbiosNameResolved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Keys successfully updated..
        /// </summary>
        public static string Action_KeysUpdated {
            get {
                return ResourceManager.GetString("Action_KeysUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Password restore for krbtgt/krbtgt_* accounts successfully completed..
        /// </summary>
        public static string Action_KrbtgtAccountReset {
            get {
                return ResourceManager.GetString("Action_KrbtgtAccountReset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Domain controller SamAccountName successfully awquired..
        /// </summary>
        public static string Action_LookupDcSamAccount {
            get {
                return ResourceManager.GetString("Action_LookupDcSamAccount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a NTDS settings object successfully awquired..
        /// </summary>
        public static string Action_LookupNTDSSettings {
            get {
                return ResourceManager.GetString("Action_LookupNTDSSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a LSA policy successfully updated..
        /// </summary>
        public static string Action_LsaPolicyUpdated {
            get {
                return ResourceManager.GetString("Action_LsaPolicyUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Meta cleanup successfully completed..
        /// </summary>
        public static string Action_MetaCleanupCompleted {
            get {
                return ResourceManager.GetString("Action_MetaCleanupCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Set client IP for network adapter {0} completed:.
        /// </summary>
        public static string Action_NetworkAdapterClientIpSet {
            get {
                return ResourceManager.GetString("Action_NetworkAdapterClientIpSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Network adapter {0} configured..
        /// </summary>
        public static string Action_NetworkAdapterConfigured {
            get {
                return ResourceManager.GetString("Action_NetworkAdapterConfigured", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Post recovery operation completed successfully..
        /// </summary>
        public static string Action_PostRecoveryCompleted {
            get {
                return ResourceManager.GetString("Action_PostRecoveryCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Domain promotion completed successfully..
        /// </summary>
        public static string Action_PromoteDomainCompleted {
            get {
                return ResourceManager.GetString("Action_PromoteDomainCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Starting domain promotion...
        /// </summary>
        public static string Action_PromoteDomainStarted {
            get {
                return ResourceManager.GetString("Action_PromoteDomainStarted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a System was rebooted..
        /// </summary>
        public static string Action_RebootCompleted {
            get {
                return ResourceManager.GetString("Action_RebootCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a System reboot was initiated..
        /// </summary>
        public static string Action_RebootInitiated {
            get {
                return ResourceManager.GetString("Action_RebootInitiated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Reboot reason: {0}..
        /// </summary>
        public static string Action_RebootReason {
            get {
                return ResourceManager.GetString("Action_RebootReason", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Registry successfully updated..
        /// </summary>
        public static string Action_RegistryUpdated {
            get {
                return ResourceManager.GetString("Action_RegistryUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Reset DNS settings for loopback interface {0} completed:.
        /// </summary>
        public static string Action_ResetDNSLoopback {
            get {
                return ResourceManager.GetString("Action_ResetDNSLoopback", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a RIDIssuancePoolSize &lt; minimum. Current value is {0} and will be raised to {1}..
        /// </summary>
        public static string Action_RidPoolRaised {
            get {
                return ResourceManager.GetString("Action_RidPoolRaised", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Starting service {0}..
        /// </summary>
        public static string Action_StartService {
            get {
                return ResourceManager.GetString("Action_StartService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Stopping service {0}..
        /// </summary>
        public static string Action_StopService {
            get {
                return ResourceManager.GetString("Action_StopService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Target storage successfully connected..
        /// </summary>
        public static string Action_StorageConnected {
            get {
                return ResourceManager.GetString("Action_StorageConnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a SYSVOL successfully completed..
        /// </summary>
        public static string Action_SysvolUpdated {
            get {
                return ResourceManager.GetString("Action_SysvolUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Trust reset successfully completed for {0}..
        /// </summary>
        public static string Action_TrustResetCompleted {
            get {
                return ResourceManager.GetString("Action_TrustResetCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Authoritative Restoring LDAP subtree {0}.
        /// </summary>
        public static string ActionAuthRestoreSubtree {
            get {
                return ResourceManager.GetString("ActionAuthRestoreSubtree", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Validating component files....
        /// </summary>
        public static string ValidatingComponentFiles {
            get {
                return ResourceManager.GetString("ValidatingComponentFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Validating file {0}....
        /// </summary>
        public static string ValidatingFile {
            get {
                return ResourceManager.GetString("ValidatingFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Backup operation completed successfully..
        /// </summary>
        public static string Vss_BackupCompleted {
            get {
                return ResourceManager.GetString("Vss_BackupCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Compacting VHD...
        /// </summary>
        public static string Vss_CompactingVhd {
            get {
                return ResourceManager.GetString("Vss_CompactingVhd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Completing backup...
        /// </summary>
        public static string Vss_CompletingBackup {
            get {
                return ResourceManager.GetString("Vss_CompletingBackup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Copying files to {0}....
        /// </summary>
        public static string Vss_CopyingFiles {
            get {
                return ResourceManager.GetString("Vss_CopyingFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Creating backup...
        /// </summary>
        public static string Vss_CreatingBackup {
            get {
                return ResourceManager.GetString("Vss_CreatingBackup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Creating snapshot...
        /// </summary>
        public static string Vss_CreatingSnapshot {
            get {
                return ResourceManager.GetString("Vss_CreatingSnapshot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Written files: {0}.
        /// </summary>
        public static string Vss_WrittenFiles {
            get {
                return ResourceManager.GetString("Vss_WrittenFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a {0} - Error: {2}, Details: {1}.
        /// </summary>
        public static string Workflow_ErrorDetails {
            get {
                return ResourceManager.GetString("Workflow_ErrorDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a {0} - Failed.
        /// </summary>
        public static string Workflow_FailOperation {
            get {
                return ResourceManager.GetString("Workflow_FailOperation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a {0} - Started.
        /// </summary>
        public static string Workflow_StartOperation {
            get {
                return ResourceManager.GetString("Workflow_StartOperation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a {0} - Completed.
        /// </summary>
        public static string Workflow_StopOperation {
            get {
                return ResourceManager.GetString("Workflow_StopOperation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Wrong CRC-32 hash for file {0}.
        /// </summary>
        public static string WrongCRC32 {
            get {
                return ResourceManager.GetString("WrongCRC32", resourceCulture);
            }
        }
    }
}
