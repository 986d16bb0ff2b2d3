using System;

namespace Cyverex.ServiceManager.Policy.Contracts
{
    /// <summary>
    /// Built-in policy ids.
    /// </summary>
    public static class BuiltinPolicyId
    {
        /// <summary>
        /// The crawler.
        /// </summary>
        public static readonly Guid Crawler = new Guid("25D27ACD-86FB-4F7E-BB56-3FB6E74B1B5F");

        /// <summary>
        /// The read-only effective annotations.
        /// </summary>
        public static readonly Guid ReadOnlyEffectiveAnnotations = new Guid("2E7B6970-7872-482C-A26F-3C8A5E4B222D");

        /// <summary>
        /// The archive read-only effective annotations.
        /// </summary>
        public static readonly Guid ArchiveReadOnlyEffectiveAnnotations = new Guid("DD1C12B3-58ED-477C-889E-1C3D5AE41BA4");

        /// <summary>
        /// The annotations for this instance.
        /// </summary>
        public static readonly Guid EffectiveAnnotations = new Guid("F789C9FB-8CDE-470C-B21F-85BD149A35AA");

        /// <summary>
        /// The effective navigation.
        /// </summary>
        public static readonly Guid EffectiveNavigation = new Guid("20014BEE-FEC1-4282-AD67-C52923ECF56F");

        /// <summary>
        /// The version history.
        /// </summary>
        public static readonly Guid VersionHistory = new Guid("FA499B4C-B8E8-4BE8-9E4B-85955954B3B0");

        /// <summary>
        /// The jobs.
        /// </summary>
        public static readonly Guid Jobs = new Guid("D458E039-1F2D-44E9-BBC7-6CDA744A6444");

        /// <summary>
        /// The job manager.
        /// </summary>
        public static readonly Guid JobManager = new Guid("DDCB6109-D089-43F4-80DF-5BE486837B28");

        /// <summary>
        /// The job cleanup.
        /// </summary>
        public static readonly Guid JobCleanup = new Guid("00532AA2-A22E-445F-9B1A-FDFB39B46D25");

        /// <summary>
        /// The object path.
        /// </summary>
        public static readonly Guid ObjectPath = new Guid("CF4D8BC7-CB74-4474-93AF-97A6F2186372");

        /// <summary>
        /// The anr search.
        /// </summary>
        public static readonly Guid AnrSearch = new Guid("B861F830-7CC3-4343-903B-2042A09DD55B");

        /// <summary>
        /// The censor.
        /// </summary>
        public static readonly Guid Censor = new Guid("57DE2853-F78C-4FB7-862C-A30B7AC6EC80");

        /// <summary>
        /// The managed tenant.
        /// </summary>
        public static readonly Guid ManagedTenant = new Guid("10B0E753-1D74-4510-8446-BDD445CB9CFB");

        /// <summary>
        /// The attribute schema validation.
        /// </summary>
        public static readonly Guid AttributeSchemaValidation = new Guid("33EEC416-1624-4005-936C-A88F8CD5586B");

        /// <summary>
        /// The office system id.
        /// </summary>
        public static readonly Guid OfficeSystemId = new Guid("4A69C190-059E-4F48-A3E6-9BB5FCBF51C0");

        /// <summary>
        /// The managed system id.
        /// </summary>
        public static readonly Guid ManagedSystemId = new Guid("261B8CC8-E39F-431E-BB72-194C8C8AB11E");

        /// <summary>
        /// The history navigation.
        /// </summary>
        public static readonly Guid HistoryNavigation = new Guid("AC74AFFE-A20F-48A1-AACB-BE178EBAE5B2");

        /// <summary>
        /// The history object path.
        /// </summary>
        public static readonly Guid HistoryObjectPath = new Guid("D4FEE09D-B186-424B-A3AB-01C3AE4B8466");

        /// <summary>
        /// The office object path.
        /// </summary>
        public static readonly Guid OfficeObjectPath = new Guid("A8157AFF-1703-48A3-A0E0-D84C0F1F0075");

        /// <summary>
        /// The managed domains.
        /// </summary>
        public static readonly Guid ManagedDomains = new Guid("78523C33-C7D5-4A86-A9E4-D3ED571CDEA4");

        /// <summary>
        /// The license update.
        /// </summary>
        public static readonly Guid LicenseUpdate = new Guid("BCD2D563-3966-4B1E-A249-14B0046C32C2");

        /// <summary>
        /// The backup cleanup.
        /// </summary>
        public static readonly Guid BackupCleanup = new Guid("8D9F7B1A-3411-4382-AB63-C397E2753CA2");

        /// <summary>
        /// The predefined backup.
        /// </summary>
        public static readonly Guid PredefinedBackup = new Guid("C4D9305A-9E39-4851-BA11-844498F0E635");

        /// <summary>
        /// The predefined audit.
        /// </summary>
        public static readonly Guid PredefinedAudit = new Guid("50EEFFB7-2E61-4387-919A-466C417E796B");

        /// <summary>
        /// The default connector.
        /// </summary>
        public static readonly Guid DefaultConnector = new Guid("C881097C-0B5A-46A4-B55F-42E842A4A239");

        /// <summary>
        /// The ad object path.
        /// </summary>
        public static readonly Guid AdObjectPath = new Guid("4E93BA1D-3C79-4136-AC33-99F92383B168");

        /// <summary>
        /// The security descriptor.
        /// </summary>
        public static readonly Guid SecurityDescriptor = new Guid("76FFA53F-9FFE-4268-90F1-A2AEEE2C181A");

        /// <summary>
        /// The dns record.
        /// </summary>
        public static readonly Guid DnsRecord = new Guid("E96A4DA2-061A-4C91-8DB7-084D5FB70C4A");

        /// <summary>
        /// The gpo settings.
        /// </summary>
        public static readonly Guid GpoSettings = new Guid("DE864C59-08BD-4343-A2E7-1BD0FC38396E");

        /// <summary>
        /// The gpo links.
        /// </summary>
        public static readonly Guid GpoLinks = new Guid("5B7461E3-3AE4-4F00-BA71-67E177F7B9C4");

        /// <summary>
        /// The restore.
        /// </summary>
        public static readonly Guid Restore = new Guid("94B2FF31-D441-4B49-A33F-3BD897009DE3");

        /// <summary>
        /// The azure sync.
        /// </summary>
        public static readonly Guid AzureSync = new Guid("899BEC21-0534-4010-AA6B-B7F29AD7A9C2");

        /// <summary>
        /// The password reset.
        /// </summary>
        public static readonly Guid PasswordReset = new Guid("04537301-C1EF-4E04-8935-47D54D6DFFD2");

        /// <summary>
        /// The user login.
        /// </summary>
        public static readonly Guid UserLogin = new Guid("7240A385-7F43-424D-870D-C7ECCF81B3C5");

        /// <summary>
        /// The account control.
        /// </summary>
        public static readonly Guid AccountControl = new Guid("90BF6DDD-3C5C-4706-B3C9-840F14184D22");

        /// <summary>
        /// The cannot change password policy.
        /// </summary>
        public static readonly Guid CannotChangePasswordPolicy = new Guid("E6A06014-217C-4D6B-8C8E-B7B874AAA545");

        /// <summary>
        /// The sam account type.
        /// </summary>
        public static readonly Guid SamAccountType = new Guid("11C36A76-287C-4C72-8492-EEFE4674509D");

        /// <summary>
        /// The group type.
        /// </summary>
        public static readonly Guid GroupType = new Guid("FF8254CD-6C8A-405A-AB62-C167B137FC5A");

        /// <summary>
        /// The parent guid.
        /// </summary>
        public static readonly Guid ParentGuid = new Guid("2BF01489-B966-4821-91B5-50E2B9DB4426");

        /// <summary>
        /// The alerting.
        /// </summary>
        public static readonly Guid Alerting = new Guid("C80B1669-40B7-40E6-9ECC-AD76C1D2B2CF");

        /// <summary>
        /// The alert owner.
        /// </summary>
        public static readonly Guid AlertOwner = new Guid("85973B90-132B-4F26-B985-AB21DF77E11C");

        /// <summary>
        /// The alert notification.
        /// </summary>
        public static readonly Guid AlertNotification = new Guid("AA01831C-9AA8-4F6B-BC6D-26C1F47C2428");

        /// <summary>
        /// The rule validation.
        /// </summary>
        public static readonly Guid RuleValidation = new Guid("25BEAACD-966A-4FF2-9ED3-C3C6A10974B8");

        /// <summary>
        /// The rule filter.
        /// </summary>
        public static readonly Guid RuleFilter = new Guid("568C74D3-E9CC-4FF6-BAAC-B0E5EF01B321");

        /// <summary>
        /// The office search.
        /// </summary>
        public static readonly Guid OfficeSearch = new Guid("8217A969-6C44-47E7-B080-2E8A4E18A004");

        /// <summary>
        /// The change alerting.
        /// </summary>
        public static readonly Guid ChangeAlerting = new Guid("1B73C251-9A2D-44D2-B90C-6CA1FEF933A4");

        /// <summary>
        /// The job alerting.
        /// </summary>
        public static readonly Guid JobAlerting = new Guid("1B80AACF-804A-4189-A1CF-5313616017B5");

        /// <summary>
        /// The exchange sync group.
        /// </summary>
        public static readonly Guid ExchangeGroup = new Guid("815BF0B2-869F-4480-952E-9EB65D5DB67E");

        /// <summary>
        /// The user mailbox permissions.
        /// </summary>
        public static readonly Guid UserMailboxPermissions = new Guid("59446655-4B35-45AD-9035-4FDF4E190549");

        /// <summary>
        /// The mailbox permissions.
        /// </summary>
        public static readonly Guid MailboxPermissions = new Guid("F2EE8446-C4EB-430B-8095-55ACBA009A02");

        /// <summary>
        /// The mailbox undelete.
        /// </summary>
        public static readonly Guid MailboxUndelete = new Guid("F7380B63-C19F-40E7-88BC-8FFED1EA3113");

        /// <summary>
        /// The mailbox virtual props.
        /// </summary>
        public static readonly Guid MailboxVirtualProps = new Guid("0136FF89-8E9C-4A0E-984D-5A24A8240B70");

        /// <summary>
        /// The mailbox update.
        /// </summary>
        public static readonly Guid MailboxUpdate = new Guid("B63C0A05-4F2D-42CF-9E1D-E830E89E7BA9");

        /// <summary>
        /// The cas mailbox props.
        /// </summary>
        public static readonly Guid CasMailboxProps = new Guid("6C45E6D9-62D7-4895-BE1B-9BF43BEACDE7");

        /// <summary>
        /// The recipient props.
        /// </summary>
        public static readonly Guid RecipientProps = new Guid("B619CFE9-F570-4F8C-80A6-5F88D967CC9A");

        /// <summary>
        /// The um mailbox props.
        /// </summary>
        public static readonly Guid UmMailboxProps = new Guid("38321B50-6B83-4BAF-85E4-746DE37D208A");

        /// <summary>
        /// The resource mailbox props.
        /// </summary>
        public static readonly Guid ResourceMailboxProps = new Guid("33630387-B635-4668-B70A-4EE37B8BB69C");

        /// <summary>
        /// The sync status.
        /// </summary>
        public static readonly Guid SyncStatus = new Guid("666667CF-3D89-4F3A-8AAA-CFA0B975ACC3");

        /// <summary>
        /// The object properties validation.
        /// </summary>
        public static readonly Guid ObjectPropertiesValidation = new Guid("96D09F21-5B14-4723-9B94-A390AC53C410");

        /// <summary>
        /// The scoped role.
        /// </summary>
        public static readonly Guid ScopedRole = new Guid("7CD40781-5CF0-495E-A4FB-42F722877CB7");

        /// <summary>
        /// The permission grant.
        /// </summary>
        public static readonly Guid PermissionGrant = new Guid("FCFB7965-6EB9-4D53-BE7D-ED10188D4080");

        /// <summary>
        /// The service principal.
        /// </summary>
        public static readonly Guid ServicePrincipal = new Guid("9A7183E6-C4F1-4C23-911C-629BAAA2BE8E");

        /// <summary>
        /// The azure domains.
        /// </summary>
        public static readonly Guid AzureDomains = new Guid("7E0530A0-0055-42F6-8371-B2DA1DBA2546");

        /// <summary>
        /// The object name.
        /// </summary>
        public static readonly Guid ObjectName = new Guid("07298565-8105-4C2D-8E47-BE3F8CC574D2");

        /// <summary>
        /// The domain controllers.
        /// </summary>
        public static readonly Guid DomainControllers = new Guid("43972B00-325F-4D3D-8100-A7A2F8F38A8F");

        /// <summary>
        /// The domain audit.
        /// </summary>
        public static readonly Guid DomainAudit = new Guid("6E1858D6-515C-4FE0-922D-D25A9106F44D");

        /// <summary>
        /// The connector.
        /// </summary>
        public static readonly Guid Connector = new Guid("0F70839B-E8CD-4177-9F0F-84A45E3B039D");

        /// <summary>
        /// The change notification.
        /// </summary>
        public static readonly Guid EntityNotification = new Guid("8D488392-89D3-44F3-9116-C29B2C43D778");

        /// <summary>
        /// The job notification.
        /// </summary>
        public static readonly Guid JobNotification = new Guid("5E70EBAF-F4A1-4E2E-82D8-65D8C001491B");

        /// <summary>
        /// The change stats action.
        /// </summary>
        public static readonly Guid ChangeStatsAction = new Guid("425086A7-F0A6-4AD0-9D4E-B83CACEB214A");

        /// <summary>
        /// The change stats notification.
        /// </summary>
        public static readonly Guid ChangeStatsNotification = new Guid("37B7AA45-187C-473D-AEBA-4AE3E3224A45");

        /// <summary>
        /// The management system invalidate cache.
        /// </summary>
        public static readonly Guid ManagementSystemInvalidateCache = new Guid("B8053183-AF11-4CEC-86C3-E1E41F49C9B4");

        /// <summary>
        /// The rule cache.
        /// </summary>
        public static readonly Guid RuleCache = new Guid("E85CC81E-F0AD-4EEC-BAB4-A5F6AEAB1F7C");

        /// <summary>
        /// The app assignment.
        /// </summary>
        public static readonly Guid AppAssignment = new Guid("DAD116F9-2BB1-4B14-A0CC-2AC726DB898F");

        /// <summary>
        /// The app registration.
        /// </summary>
        public static readonly Guid AppRegistration = new Guid("9E5F6870-2292-422D-93A1-F8722C6BBA7E");

        /// <summary>
        /// The guest user.
        /// </summary>
        public static readonly Guid GuestUser = new Guid("CD06550D-0A4C-458D-A73C-7150E142E092");

        /// <summary>
        /// The config object path guid.
        /// </summary>
        public static readonly Guid ConfigObjectPath = new Guid("B2B6AA1E-CA5B-4596-9B53-A129008F6DCB");

        /// <summary>
        /// The discovery.
        /// </summary>
        public static readonly Guid SyncDiscovery = new Guid("73635617-9422-4959-85D6-1B5E232EFF68");

        /// <summary>
        /// The sync validation.
        /// </summary>
        public static readonly Guid SyncValidation = new Guid("B5F8B40B-1D0D-4BEC-A888-E374E598955B");

        /// <summary>
        /// The replication.
        /// </summary>
        public static readonly Guid Replication = new Guid("DAE0A237-9621-4ED3-9481-6E855167F751");

        /// <summary>
        /// The ad lookup.
        /// </summary>
        public static readonly Guid AdLookup = new Guid("EFDD0F04-00B1-49E8-A209-75722D0639BC");

        /// <summary>
        /// The undelete.
        /// </summary>
        public static readonly Guid Undelete = new Guid("DB58B897-251C-4A84-9F53-334EFD32041B");

        /// <summary>
        /// The read only.
        /// </summary>
        public static readonly Guid ReadOnly = new Guid("5EB35E1F-B7FA-444C-95BB-58C634067604");

        /// <summary>
        /// The licensing.
        /// </summary>
        public static readonly Guid Licensing = new Guid("F76097CC-583B-4E24-8A0A-DFF5CD7AD944");

        /// <summary>
        /// The order.
        /// </summary>
        public static readonly Guid Order = new Guid("518679E5-7472-4CD9-B152-06D1CF7FCECF");

        /// <summary>
        /// The view filter.
        /// </summary>
        public static readonly Guid ViewFilter = new Guid("3CC20A73-A4A6-4153-8EE5-14288D7DF08B");

        /// <summary>
        /// The saved query.
        /// </summary>
        public static readonly Guid SavedQuery = new Guid("A92233CA-F7DC-44DD-A487-D171A2E6E551");

        /// <summary>
        /// The object modifier.
        /// </summary>
        public static readonly Guid ObjectModifier = new Guid("689D7FC8-8315-4E7F-84D7-5E49EDB57BE0");

        /// <summary>
        /// The dicitionaries.
        /// </summary>
        public static readonly Guid Dicitionaries = new Guid("47EECE0E-F521-4C3F-BC32-8D3B7848DF46");

        /// <summary>
        /// The query builder.
        /// </summary>
        public static readonly Guid QueryBuilder = new Guid("F8841036-D8E1-4203-ADA5-932EBCD0E8F9");

        /// <summary>
        /// The counters.
        /// </summary>
        public static readonly Guid Counters = new Guid("D8E6FFAC-D2C5-40B5-851D-2AA1EADE2140");

        /// <summary>
        /// The settings.
        /// </summary>
        public static readonly Guid Settings = new Guid("CF515553-ED52-480F-887B-0861850AA931");

        /// <summary>
        /// The license check.
        /// </summary>
        public static readonly Guid LicenseCheck = new Guid("6E3CF10C-CB2B-4D0A-B98C-338A3A455D88");

        /// <summary>
        /// The job path.
        /// </summary>
        public static readonly Guid JobPath = new Guid("458AE828-C067-44D4-B5EC-3EFF3DEC66D5");

        /// <summary>
        /// The verification messages.
        /// </summary>
        public static readonly Guid VerificationMessages = new Guid("A20137EA-4885-4796-86F7-D72DB9A46B4E");

        /// <summary>
        /// The failure messages.
        /// </summary>
        public static readonly Guid FailureMessages = new Guid("F2E9463A-0A47-4E0C-ADA7-35E116E22664");

        /// <summary>
        /// The history record.
        /// </summary>
        public static readonly Guid HistoryRecord = new Guid("35A03982-0CAB-447E-B4C1-51ABD1FD5E54");

        /// <summary>
        /// The last state.
        /// </summary>
        public static readonly Guid LastState = new Guid("3CAA55E6-F8CC-48B3-8666-B54693146D07");

        /// <summary>
        /// The history record audit.
        /// </summary>
        public static readonly Guid HistoryRecordAudit = new Guid("63899206-1B06-442F-9493-1EE9E20D85E7");

        /// <summary>
        /// The teams search.
        /// </summary>
        public static readonly Guid TeamsSearch = new Guid("875DC734-40A7-4B78-BFA0-4CE5119CF85C");

        /// <summary>
        /// The teams update.
        /// </summary>
        public static readonly Guid TeamsUpdate = new Guid("0EB84177-DFE9-4518-82E2-D622E572DBC7");

        /// <summary>
        /// The teams status.
        /// </summary>
        public static readonly Guid TeamsStatus = new Guid("3B096B4D-B883-4671-8180-5A2202FB8CB9");

        /// <summary>
        /// The maintenance.
        /// </summary>
        public static readonly Guid Maintenance = new Guid("5FABBC4C-3FE3-4E9F-B467-D4385115E666");

        /// <summary>
        /// The storage actions.
        /// </summary>
        public static readonly Guid StorageActions = new Guid("022F7CA1-C3C0-4C6B-9720-DE26D1446B6C");

        /// <summary>
        /// The checkpoint.
        /// </summary>
        public static readonly Guid Checkpoint = new Guid("FB127043-7CD6-43BC-8306-7E6672B5E406");

        /// <summary>
        /// The audit alerting.
        /// </summary>
        public static readonly Guid AuditAlerting = new Guid("D9AE726D-3635-4565-82FA-0823FFC1E292");

        /// <summary>
        /// The tenant credentials.
        /// </summary>
        public static readonly Guid TenantCredentials = new Guid("9D8C4BBD-09A0-464A-8170-08BE31389D8F");

        /// <summary>
        /// The domain credentials.
        /// </summary>
        public static readonly Guid DomainCredentials = new Guid("F6D2E09E-380E-4B4F-B379-60F6F71257C6");

        /// <summary>
        /// The common credentials.
        /// </summary>
        public static readonly Guid CommonCredentials = new Guid("8B49B0D3-626B-4B8D-99CB-30D75AE18CCF");

        /// <summary>
        /// The delete credentials.
        /// </summary>
        public static readonly Guid DeleteCredentials = new Guid("28cfc041-358a-4756-931f-e9e3b2d60cdc");

        /// <summary>
        /// The deleted objects.
        /// </summary>
        public static readonly Guid DeletedObjects = new Guid("3DC7B557-8DEC-4D7B-BA8E-EE7A7AF2FCAA");

        /// <summary>
        /// The admin role.
        /// </summary>
        public static readonly Guid AdminRole = new Guid("A581514F-0DD8-4E00-BD5C-C8556C191923");

        /// <summary>
        /// The account.
        /// </summary>
        public static readonly Guid Account = new Guid("8E78960C-930E-4E3E-ACD6-412ECA04FDB6");

        /// <summary>
        /// The tenant consent.
        /// </summary>
        public static readonly Guid TenantConsent = new Guid("9A2DC68E-EDAC-4C7A-8035-4EAD06405867");

        /// <summary>
        /// The credentials.
        /// </summary>
        public static readonly Guid Credentials = new Guid("78996065-0541-419A-8A44-0BFB5C000D01");

        /// <summary>
        /// The initiator.
        /// </summary>
        public static readonly Guid Initiator = new Guid("AB6C275C-9AB2-4730-811C-E0B553F20826");

        /// <summary>
        /// The events discovery.
        /// </summary>
        public static readonly Guid EventsDiscovery = new Guid("16E22C0F-625F-400B-AD29-52930FA9B088");

        /// <summary>
        /// The audit validation.
        /// </summary>
        public static readonly Guid AuditValidation = new Guid("CCE8DF6E-A5AA-42FA-AB53-33EDF65E92F3");

        /// <summary>
        /// The backup validation.
        /// </summary>
        public static readonly Guid BackupValidation = new Guid("CFA999BA-F930-409F-AE39-825E575D3F5D");

        /// <summary>
        /// The managed systems.
        /// </summary>
        public static readonly Guid ManagedSystems = new Guid("E22A6EA6-E74D-4750-B56E-7B6394748159");

        /// <summary>
        /// The schema type.
        /// </summary>
        public static readonly Guid SchemaType = new Guid("FD029A6D-86CB-4BE9-BC1D-8D6CE279D0C5");

        /// <summary>
        /// The schema cache.
        /// </summary>
        public static readonly Guid SchemaCache = new Guid("D9A5564C-136E-473A-B01A-8B36C2093541");

        /// <summary>
        /// The schema update.
        /// </summary>
        public static readonly Guid SchemaUpdate = new Guid("88B70DFE-4824-4293-AEDE-1B04772BEC44");

        /// <summary>
        /// The schema template.
        /// </summary>
        public static readonly Guid SchemaTemplate = new Guid("ADAD79DF-5B32-491A-9FC5-24AE8F264CFC");

        /// <summary>
        /// The logging config guid.
        /// </summary>
        public static readonly Guid LoggingConfig = new Guid("968782DE-24A9-4802-B369-FF407E068D1D");

        /// <summary>
        /// The job manager guid.
        /// </summary>
        public static readonly Guid JobManagerSettings = new Guid("4D007ED8-E5A7-40E3-80D2-1CA0040E0EAF");

        /// <summary>
        /// The event log config guid.
        /// </summary>
        public static readonly Guid EventLogSettings = new Guid("0A5D51F1-9A27-42AB-9C3B-F63332D27664");

        /// <summary>
        /// The message config guid.
        /// </summary>
        public static readonly Guid MessageSettings = new Guid("1B4AD98D-0992-471F-83D5-6285AF3118C0");

        /// <summary>
        /// The logging actions guid.
        /// </summary>
        public static readonly Guid LoggingActions = new Guid("22C7FF8D-08E4-4A42-9D2D-AFE1FB7E4785");

        /// <summary>
        /// The storage config.
        /// </summary>
        public static readonly Guid StorageSettings = new Guid("6ED0EDA2-338F-4542-8AAA-8D903A13BA9E");

        /// <summary>
        /// The azure roles.
        /// </summary>
        public static readonly Guid AzureRoles = new Guid("B72DC728-DDB6-4516-9295-1EF9F4B4FD47");

        /// <summary>
        /// The hard deleted.
        /// </summary>
        public static readonly Guid HardDeleted = new Guid("CA80197D-B0AE-4587-ADB6-E55ED0581806");

        /// <summary>
        /// The recycle bin enabled.
        /// </summary>
        public static readonly Guid RecycleBinEnabled = new Guid("53AE4A2F-4279-4AAC-BE66-C923E6D243D7");

        /// <summary>
        /// The record audit.
        /// </summary>
        public static readonly Guid RecordAudit = new Guid("2C65E7D9-9A8B-40E6-B64A-EE1162A9CCE4");

        /// <summary>
        /// The auth config.
        /// </summary>
        public static readonly Guid AuthConfig = new Guid("51076357-322A-4523-9404-265A2A4517BA");

        /// <summary>
        /// The storage migration.
        /// </summary>
        public static readonly Guid StorageMigration = new Guid("EFA13B3C-22AE-4C8F-BAFA-FE0348D26246");

        /// <summary>
        /// The report actions.
        /// </summary>
        public static readonly Guid ReportActions = new Guid("A95B5F66-1EAE-4CC6-914B-249F6362A125");

        /// <summary>
        /// The report job.
        /// </summary>
        public static readonly Guid ReportJob = new Guid("E9C47D07-B2A9-46CD-A6F2-74EBD38CA085");

        /// <summary>
        /// The report settings.
        /// </summary>
        public static readonly Guid ReportSettings = new Guid("E577429C-37D5-4E4D-A58F-4EB1CEC9E156");

        /// <summary>
        /// The copy.
        /// </summary>
        public static readonly Guid Copy = new Guid("46CEB1A0-4533-47D2-96AE-94468229203F");

        /// <summary>
        /// The export.
        /// </summary>
        public static readonly Guid Export = new Guid("801F73EF-E016-4A0D-83E5-B6AE2BF42D8F");

        /// <summary>
        /// The application.
        /// </summary>
        public static readonly Guid Application = new Guid("68617DF5-CBB5-4EF1-9B27-8FBABC7A57C2");

        /// <summary>
        /// The telemetry.
        /// </summary>
        public static readonly Guid Telemetry = new Guid("81e47a3d-12be-4005-9648-41e29e89b02e");

        /// <summary>
        /// The risk assessment.
        /// </summary>
        public static readonly Guid RiskAssessment = new Guid("9d78fec7-e691-402c-84cb-da1af3557bc9");

        /// <summary>
        /// The display type.
        /// </summary>
        public static readonly Guid DisplayType = new Guid("51FFD4E2-BDC6-4D48-8BDF-7BA04E0ACFD4");

        /// <summary>
        /// The media.
        /// </summary>
        public static readonly Guid Media = new Guid("84B95A83-C6FF-4DF4-A983-577116B48960");

        /// <summary>
        /// The ad enumerate partitions.
        /// </summary>
        public static readonly Guid AdEnumeratePartitions = new Guid("456c0a1f-20ce-48f7-8d97-c260fe93e96f");

        /// <summary>
        /// The power shell settings.
        /// </summary>
        public static readonly Guid PowerShellSettings = new Guid("EA04CB76-89A8-458C-8575-34CD19FA2391");

        /// <summary>
        /// The alert rule actions.
        /// </summary>
        public static readonly Guid AlertRuleActions = new Guid("62E732A7-9BF2-40E2-9800-1715DFB3E416");

        /// <summary>
        /// The alert actions.
        /// </summary>
        public static readonly Guid AlertActions = new Guid("586944B8-5302-49FA-BCF7-C008BECD1C11");

        /// <summary>
        /// The partitions navigation.
        /// </summary>
        public static readonly Guid PartitionsNavigation = new Guid("1FD2EC21-BF39-4370-8093-7E5B7FBBA77F");

        /// <summary>
        /// The history sd.
        /// </summary>
        public static readonly Guid HistorySD = new Guid("19BA5428-47A0-4F83-978B-9048D13D3F7F");

        /// <summary>
        /// The retention rules.
        /// </summary>
        public static readonly Guid RetentionRules = new Guid("EFA49C2C-1AF7-4CF2-9537-E112F67F6EAD");

        /// <summary>
        /// The retention alert.
        /// </summary>
        public static readonly Guid RetentionAlert = new Guid("A8338A91-782B-4E71-ADDF-30D8F53ACAE1");

        /// <summary>
        /// The managed storage.
        /// </summary>
        public static readonly Guid ManagedStorage = new Guid("B202F2BD-F009-4BC1-8417-7A4C91D8B562");

        /// <summary>
        /// The agent actions.
        /// </summary>
        public static readonly Guid AgentActions = new Guid("05482F01-DA9B-49AA-982A-476F6433BA5D");

        /// <summary>
        /// The agent logging.
        /// </summary>
        public static readonly Guid AgentLogging = new Guid("9A720C1D-2116-42E4-92B2-AC28D4BCDCA0");

        /// <summary>
        /// The agent health.
        /// </summary>
        public static readonly Guid AgentHealth = new Guid("2B3C9FEB-2C46-4DB8-9EAD-C69F46474FCE");

        /// <summary>
        /// The system backup.
        /// </summary>
        public static readonly Guid SystemBackup = new Guid("1C316895-6F6F-4C10-B8DA-753F80D60513");

        /// <summary>
        /// The managed host.
        /// </summary>
        public static readonly Guid ManagedHost = new Guid("FB056606-5308-4C3C-B059-B1290AB4C4F9");

        /// <summary>
        /// The agent client.
        /// </summary>
        public static readonly Guid AgentClient = new Guid("CB87EB42-A694-4D45-B9BF-33CBD304F65C");

        /// <summary>
        /// The backup set management.
        /// </summary>
        public static readonly Guid BackupSetManagement = new Guid("2B8A7FF7-F258-4161-BBE6-417483EE9CEB");

        /// <summary>
        /// The system recovery.
        /// </summary>
        public static readonly Guid SystemRecovery = new Guid("A909853A-3D9C-42C2-A308-CA1D73258842");

        /// <summary>
        /// The recovery settings.
        /// </summary>
        public static readonly Guid RecoverySettings = new Guid("D095DE7D-1E37-4035-9575-DB81E16B32AC");

        /// <summary>
        /// The local storage.
        /// </summary>
        public static readonly Guid LocalStorage = new Guid("BEFFDA00-08C7-4349-8AB6-CD25CBD9AB36");

        /// <summary>
        /// The agent properties copy.
        /// </summary>
        public static readonly Guid AgentPropsCopy = new Guid("97D33CC4-40D7-4B80-83B5-F54AA92CE44D");

        /// <summary>
        /// The azure recovery site actions.
        /// </summary>
        public static readonly Guid AzureRecoverySiteActions = new Guid("11ffc067-6a08-4f27-892b-3e8f4bc14d24");

        /// <summary>
        /// The ARS Policy.
        /// </summary>
        public static readonly Guid AzureRecoverySiteSystem = new Guid("cebb73cb-f0e0-46e3-ac27-07ff64dd7870");

        /// <summary>
        /// The agent settings policy.
        /// </summary>
        public static readonly Guid AgentSettings = new Guid("dd6294e9-eb15-4270-9183-b77c6efb6aff");

        /// <summary>
        /// The perf counters.
        /// </summary>
        public static readonly Guid PerfCounters = new Guid("C69AA836-1DC2-49F3-AB8C-2B6572100528");

        /// <summary>
        /// The conditional access.
        /// </summary>
        public static readonly Guid ConditionalAccess = new Guid("BD92F021-818D-4CEB-B36A-659920CD6DC2");

        /// <summary>
        /// The ad metadata.
        /// </summary>
        public static readonly Guid AdMetadata = new Guid("840F7EA2-5001-4935-BA41-14477E4FE019");

        /// <summary>
        /// The record action link.
        /// </summary>
        public static readonly Guid RecordActionLink = new Guid("1F992CDE-89A7-49B9-A7E9-454B95DD9147");

        /// <summary>
        /// The ad location.
        /// </summary>
        public static readonly Guid ADLocation = new Guid("9EA7A3A2-8467-450B-AEC1-58185AB4E1D7");

        /// <summary>
        /// The ar trusted domain policy.
        /// </summary>
        public static readonly Guid TrustedDomainPolicy = new Guid("71FF2201-13AB-46B8-8BB5-85EFA3510150");

        /// <summary>
        /// The archive database policy.
        /// </summary>
        public static readonly Guid ArchiveDatabasePolicy = new Guid("244975F9-AA93-438E-9A1C-D7CD5484E70A");

        /// <summary>
        /// The archive database action policy.
        /// </summary>
        public static readonly Guid ArchiveDatabaseActionPolicy = new Guid("75197E08-7F1C-4FBB-BFBB-00F8D0DE9ABB");

        /// <summary>
        /// The notification rule guid.
        /// </summary>
        public static readonly Guid NotificationRule = new Guid("C9D0FD3D-28BB-4BFE-B600-D30F65236673");

        /// <summary>
        /// The job notification rule guid.
        /// </summary>
        public static readonly Guid JobNotificationRule = new Guid("62B05445-9889-4003-B79F-1EE9F9FA6EE5");

        /// <summary>
        /// The office location.
        /// </summary>
        public static readonly Guid OfficeLocation = new Guid("26979898-8392-4ED1-A249-801EB53A4035");

        /// <summary>
        /// The role management.
        /// </summary>
        public static readonly Guid RoleManagement = new Guid("E88ECF77-D073-4DCC-97A8-E8C8F18C0EE8");

        /// <summary>
        /// The role definition id.
        /// </summary>
        public static readonly Guid RoleDefinitionId = new Guid("F0E88247-3868-4F56-887B-8223288713A5");

        /// <summary>
        /// The role management annotations.
        /// </summary>
        public static readonly Guid RoleManagementAnnotations = new Guid("822953EE-5237-400D-8231-A5EAC242C7D2");

        /// <summary>
        /// The role management version history.
        /// </summary>
        public static readonly Guid RoleManagementVersionHistory = new Guid("A3D21335-286C-4272-922F-1710888AEA8F");

        /// <summary>
        /// The network.
        /// </summary>
        public static readonly Guid NetworkSettings = new Guid("6F3AFE46-66BB-46A0-9DF7-F18581E56567");

        /// <summary>
        /// The risk alert.
        /// </summary>
        public static readonly Guid RiskAlert = new Guid("44653313-9401-46AA-B537-FD8D48A34A3F");

        /// <summary>
        /// The risk report.
        /// </summary>
        public static readonly Guid RiskReport = new Guid("BDE2D9BA-104C-4F6C-BDEE-7445685745B8");

        /// <summary>
        /// The script validation.
        /// </summary>
        public static readonly Guid ScriptValidationPolicy = new Guid("872f09c8-c793-4165-9766-79a73728f97f");

        /// <summary>
        /// The office license sku display name.
        /// </summary>
        public static readonly Guid OfficeLicenseSkuDisplayName = new Guid("407BB429-9603-4601-8A02-9708D92745FD");

        /// <summary>
        /// The built in entity.
        /// </summary>
        public static readonly Guid BuiltInEntity = new Guid("0BAF9095-FB8A-4EA8-9BA5-5D24619CDF34");

        /// <summary>
        /// The mfa methods.
        /// </summary>
        public static readonly Guid MfaMethods = new Guid("479F39F7-1189-4CF9-B703-A30DA8CD84EA");

        /// <summary>
        /// The mfa stats.
        /// </summary>
        public static readonly Guid MfaStats = new Guid("5C6852E0-C9B9-4F84-B13C-B01294A284ED");

        /// <summary>
        /// The user categories policy.
        /// </summary>
        public static readonly Guid UserCategories = new Guid("8EC5653B-C8C5-48ED-A5D7-E5ECCF0CB738");

        /// <summary>
        /// The show in advanced view policy.
        /// </summary>
        public static readonly Guid ShowInAdvancedView = new Guid("FEC6F38C-54D0-49D9-86FF-11294AC206E4");

        /// <summary>
        /// The product update.
        /// </summary>
        public static readonly Guid ProductUpdate = new Guid("382B9BB0-2106-4EE1-BD4B-8B29863D1148");

        /// <summary>
        /// The product update annotations.
        /// </summary>
        public static readonly Guid ProductUpdateAnnotations = new Guid("CC90F1AC-DD7C-4C8F-A1F2-070B64FD8EBB");
    }
}
