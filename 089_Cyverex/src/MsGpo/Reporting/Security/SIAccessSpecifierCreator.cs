namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// This class is responsible for creating the correct standard and custom
    /// access specifiers for a software installation object.
    /// </summary>
    public class SIAccessSpecifierCreator : AccessSpecifierCreator
    {
        // Directory service ACE constants from iads.h
        private const uint ADS_RIGHT_DS_CREATE_CHILD = 0x00000001;
        private const uint ADS_RIGHT_DS_DELETE_CHILD = 0x00000002;
        private const uint ADS_RIGHT_ACTRL_DS_LIST = 0x00000004;
        private const uint ADS_RIGHT_DS_SELF = 0x00000008;
        private const uint ADS_RIGHT_DS_READ_PROP = 0x00000010;
        private const uint ADS_RIGHT_DS_WRITE_PROP = 0x00000020;
        private const uint ADS_RIGHT_DS_DELETE_TREE = 0x00000040;
        private const uint ADS_RIGHT_DS_LIST_OBJECT = 0x00000080;
        private const uint ADS_RIGHT_DS_CONTROL_ACCESS = 0x00000100;
        /// <summary>
        /// Read combines read control, list and read property. Write combines self and write
        /// property.
        /// </summary>
        private const uint SI_GENERIC_READ = 0x00020014;
        private const uint DS_GENERIC_WRITE = 0x00000028;
        private const uint DS_GENERIC_ALL = 0x000F01FF;

        /// <summary>
        /// Constructor for SIAccessSpecifierCreator.
        /// </summary>
        public SIAccessSpecifierCreator()
            : base(new AccessMapper(standardMappings), new AccessMapper(customMappings))
        {
        }

        /// <summary>
        /// Standard access mappings.
        /// </summary>
        private static Mapping[] standardMappings =
        {
            new Mapping(DS_GENERIC_ALL, SoftwareInstallationGroupedAccess.FullControl),
            new Mapping(SI_GENERIC_READ, SoftwareInstallationGroupedAccess.Read),
            new Mapping(DS_GENERIC_WRITE, SoftwareInstallationGroupedAccess.Write)
        };

        /// <summary>
        /// Custom access mappings.
        /// </summary>
        private static Mapping[] customMappings =
        {
        };
    }
}
