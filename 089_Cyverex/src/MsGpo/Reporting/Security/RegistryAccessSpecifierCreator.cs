/*
 * Supplies the registry tables for AccessSpecifierCreator, and the constructor wraps each in an
 * AccessMapper. The standard table names whole-key grants (full control and read), while the
 * custom table names each single right. How the masks are matched against an ACE is left to the
 * base class and AccessMapper.
 */
namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// This class is responsible for creating the correct standard and custom
    /// access specifiers for a registry object.
    /// </summary>
    public class RegistryAccessSpecifierCreator : AccessSpecifierCreator
    {
        // Registry ACE constants from winnt.h
        private const uint KEY_QUERY_VALUE = 0x0001;
        private const uint KEY_SET_VALUE = 0x0002;
        private const uint KEY_CREATE_SUB_KEY = 0x0004;
        private const uint KEY_ENUMERATE_SUB_KEYS = 0x0008;
        private const uint KEY_NOTIFY = 0x0010;
        private const uint KEY_CREATE_LINK = 0x0020;
        /// <summary>
        /// KEY_READ is 0x00020000, the ReadPermissions bit of the custom table, plus 0x19, which is
        /// KEY_NOTIFY | KEY_ENUMERATE_SUB_KEYS | KEY_QUERY_VALUE. All of its bits therefore lie
        /// inside KEY_ALL_ACCESS.
        /// </summary>
        private const uint KEY_READ = 0x00020019;
        /// <summary>
        /// KEY_ALL_ACCESS is 0x3F, all six key rights above, plus 0xF0000, the four bits the custom
        /// table names Delete, ReadPermissions, ChangePermissions and TakeOwnership.
        /// </summary>
        private const uint KEY_ALL_ACCESS = 0x000F003F;

        /// <summary>
        /// Constructor for RegistryAccessSpecifierCreator.
        /// </summary>
        public RegistryAccessSpecifierCreator()
            : base(new AccessMapper(standardMappings),
           new AccessMapper(customMappings))
        {
        }

        /// <summary>
        /// Standard access mappings.
        /// </summary>
        private static Mapping[] standardMappings =
        {
            new Mapping(KEY_ALL_ACCESS, RegistryGroupedAccess.FullControl),
            new Mapping(KEY_READ, RegistryGroupedAccess.Read)
        };

        /// <summary>
        /// Custom access mappings.
        /// </summary>
        private static Mapping[] customMappings =
        {
            new Mapping(KEY_QUERY_VALUE, RegistryIndividualAccess.QueryValue),
            new Mapping(KEY_SET_VALUE, RegistryIndividualAccess.SetValue),
            new Mapping(KEY_CREATE_SUB_KEY, RegistryIndividualAccess.CreateSubkey),
            new Mapping(KEY_ENUMERATE_SUB_KEYS, RegistryIndividualAccess.EnumerateSubkeys),
            new Mapping(KEY_NOTIFY, RegistryIndividualAccess.Notify),
            new Mapping(KEY_CREATE_LINK, RegistryIndividualAccess.CreateLink),
        new Mapping(0x00010000, RegistryIndividualAccess.Delete),
        new Mapping(0x00020000, RegistryIndividualAccess.ReadPermissions),
            new Mapping(0x00040000, RegistryIndividualAccess.ChangePermissions),
            new Mapping(0x00080000, RegistryIndividualAccess.TakeOwnership)
        };
    }
}
