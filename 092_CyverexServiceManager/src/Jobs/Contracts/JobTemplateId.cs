/*
 * Fixed template ids for the built-in jobs, one string constant per job kind, in GUID text form,
 * treated as opaque identifiers. Because they are const, C# copies each value into every assembly
 * that uses it at compile time. A changed value reaches other assemblies only after they are
 * rebuilt.
 */
namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public static class JobTemplateId
    {
        public const string OfficeAudit = "C3955EA9-4B30-43C7-9126-D8B9276B340C";

        public const string ADAudit = "FB774F10-C0AC-4833-A055-9C3D808F3363";

        public const string OfficeBackup = "F4FBE2EA-0D56-4DFC-8433-65DCE01C054E";

        public const string OfficeLongBackup = "D22596B7-857D-4F85-8E1C-F10F50A3A1C6";

        public const string OfficeVeryLongBackup = "25FC214E-0675-4F23-BEC2-96FCE5BB7B6D";

        public const string TeamsBackup = "01584AC9-3A53-4FCF-9D0B-7C6E56A5FA6B";

        public const string ADCDPBackup = "754BB35F-A86E-4B9F-BE02-A4340D2CD20E";

        public const string ExoBackup = "0C327A0A-6A77-46AC-A2EA-DC9A4A5BABCD";

        public const string Rollback = "45E95035-3148-4517-8229-0AD587359950";

        public const string Reporting = "ED604725-768D-4273-A13A-055CEE473734";

        public const string Export = "4E036CA5-34E9-4B58-9C19-8D68FC16ADE3";

        public const string DCBackup = "471354D7-0069-47E7-A414-5ED252766820";

        public const string MasterBackup = "6E13CC10-9861-48E6-B827-05A896C62C20";

        public const string DCMasterRecovery = "9E0E16DA-C98F-43F3-A4B7-B160E69F3FCE";

        public const string ForestRecovery = "B50FF375-FE02-4777-87A5-E9C80D517B02";

        public const string StandbyForest = "E9E305C0-E4F0-4730-AB2B-DF8150F361EE";

        public const string RestoreFromBackup = "43EBB2B7-DAB5-4B8C-91B4-8C0643C1CEDF";

        public const string RestoreCleanOS = "2A776A32-3F85-425B-BF12-11CE947538F9";
        
        public const string InstallAD = "843B6140-45A8-4C8A-B157-F0D70C0E3CF8";

        public const string InstallADMedia = "8327D550-CCDE-4D13-89DB-72D440975C5C";

        public const string UninstallAD = "A54CBB02-82CF-4798-B91A-20C44985DC5D";

        public const string ReinstallAD = "1A5B2935-92D4-473B-BA26-9083A7029B5F";

        /// <summary>
        /// Written in lowercase, unlike most entries here, so a case-sensitive comparison will not
        /// match an uppercase form of it.
        /// </summary>
        public const string DeployRecoverySite = "9fc75b72-8bd2-49e8-b8d6-5be74cb2ad17";

        public const string BackupDiscovery = "10CF390C-4E20-484F-98DE-D9E6C7E530B5";

        public const string AgentDeployment = "C7076A97-86A6-44C1-80F1-CE0745313EA2";

        public const string LogsRetrieval = "D2FA3AF2-E381-4C67-A9B7-F09795E3A72A";

        public const string Retention = "DF61DE17-72EB-49B1-B49E-27223CCD33D7";

        /// <summary>
        /// Also lowercase, like DeployRecoverySite.
        /// </summary>
        public const string UpgradeArchive = "326f8c4a-deb2-4096-ab51-cec2a8a39ff0";

        public const string Maintenance = "012DCC60-8A58-4285-98D8-9A7F603F1A2A";

        public const string Migration = "7B5CEB44-D56A-4024-9A72-0BD5DA0CA126";

        public const string Stats = "4325D8F3-2C72-4AAE-898D-FF0E904A6F9D";

        /// <summary>
        /// Also lowercase.
        /// </summary>
        public const string ThreatDetection = "8815a128-11c8-4ff0-84d9-c98fd0e9b213";

        public const string ThreatReporting = "051FC02D-517C-409A-8C5B-CF623F370BE6";
    }
}
