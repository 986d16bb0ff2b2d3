/*
 * Holds fixed Guid identifiers for root nodes, one per area such as configuration, settings,
 * recovery or alerting; each field is parsed once from its literal when the class initializes.
 */
using System;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public static class WellKnownId
    {
        /// <summary>
        /// Guid is a value type, so code reading one of these fields gets its own copy of the
        /// 16-byte value.
        /// </summary>
        public static Guid ServiceRoot = new Guid("2206CEB1-A55B-481C-9E18-3B05268A0714");
        public static Guid ConfigurationRoot = new Guid("72AB1FB7-1C37-0714-B629-4D9BAEAB0714");
        public static Guid SettingsRoot = new Guid("250470FB-32C1-4EB5-891B-70385F4BF7CF");
        public static Guid BackupRoot = new Guid("1CD7E550-1EA7-0714-86E4-C796018C0714");
        public static Guid AuthorityRoot = new Guid("24807CC7-0400-4051-9AC7-D7D11C2D0714");
        public static Guid MsGraphRoot = new Guid("55AD6EAC-59DB-4D08-893C-CC12A33B9D87");
        public static Guid MsAdRoot = new Guid("A2C7DFB6-C392-4456-816D-E3FC1802BD5B");
        public static Guid RuntimeRoot = new Guid("AE2CC739-52B9-4BA0-BF42-5E06F5B0F6A4");
        public static Guid RecycleBin = new Guid("4399EFC4-497D-4D6F-AA7B-36623E7DFDD4");
        public static Guid AlertingRoot = new Guid("9DE0C904-B61A-4997-883A-80F442108E51");
        public static Guid StatsRoot = new Guid("D9DCE8A4-9B2D-4EBE-B1F5-E80870D01913");
        public static Guid SchemaRoot = new Guid("6972B2B8-F187-4241-9231-B93EA81E2675");
        public static Guid ExchangeRoot = new Guid("F7036E9C-B65F-4B6C-95F7-893B8F0A9BEA");
        public static Guid DictionaryRoot = new Guid("C62DB078-53F4-436D-998D-DE5F60EAEBAC");
        public static Guid ExternalRoot = new Guid("FECF2A25-5BC1-4F18-9C0B-10AB9A2C3F26");
        public static Guid RecoveryRoot = new Guid("1AF4528B-E0F4-4475-A3E9-4D53C656BF9E");
        /// <summary>
        /// The Guid string constructor accepts hex digits in either case, so this lowercase literal
        /// parses the same way as the uppercase ones, and equality with it does not depend on how
        /// the text was cased.
        /// </summary>
        public static Guid RiskAssessmentRoot = new Guid("49c68204-fae8-41d7-8b58-d1cdaad2a192");
        public static Guid ChangeAuditRoot = new Guid("A8E6BB8D-988E-471E-9088-08C4D4CF66B9");
        public static Guid UserInterfaceRoot = new Guid("E6B51E8D-B333-43B8-B62C-A36E302BD229");
        public static Guid SystemRoot = new Guid("C149997E-1CDE-4B3D-922F-6675CDB5CAE2");
        public static Guid ArchiveRoot = new Guid("C73795C0-24A8-42C4-A441-9F8D74B0CA07");
    }
}
