/*
 * Supplies the service tables for AccessSpecifierCreator. The standard table holds the grouped
 * service rights (full control, read, start/stop/pause, write and delete), and the custom table
 * holds the individual rights. Each grouped mask below is built from the single-right constants
 * plus bits from the high word, so several groups overlap.
 */
namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// This class is responsible for creating the correct standard and custom
    /// access specifiers for a service object.
    /// </summary>
    public class ServiceAccessSpecifierCreator : AccessSpecifierCreator
    {
        // Service ACE constants from winsvc.h
        private const uint SERVICE_QUERY_CONFIG = 0x00000001;
        private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
        private const uint SERVICE_QUERY_STATUS = 0x00000004;
        private const uint SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        private const uint SERVICE_START = 0x00000010;
        private const uint SERVICE_STOP = 0x00000020;
        private const uint SERVICE_PAUSE_CONTINUE = 0x00000040;
        private const uint SERVICE_INTERROGATE = 0x00000080;
        private const uint SERVICE_USER_DEFINED_CONTROL = 0x00000100;
        /// <summary>
        /// 0x1FF covers all nine service rights from SERVICE_QUERY_CONFIG to
        /// SERVICE_USER_DEFINED_CONTROL. The 0xF0000 part adds 0x10000, which is Delete in the
        /// standard table, and the three bits the custom table names Readpermissions,
        /// Changepermissions and Takeownership.
        /// </summary>
        private const uint SERVICE_ALL_ACCESS = 0x000F01FF;
        /// <summary>
        /// 0x18D = USER_DEFINED_CONTROL 0x100 + INTERROGATE 0x80 + ENUMERATE_DEPENDENTS 0x08 +
        /// QUERY_STATUS 0x04 + QUERY_CONFIG 0x01, plus the 0x20000 read-permissions bit that all
        /// three generic masks share.
        /// </summary>
        private const uint SERVICE_GENERIC_READ = 0x0002018D;
        /// <summary>
        /// 0x170 = USER_DEFINED_CONTROL 0x100 + PAUSE_CONTINUE 0x40 + STOP 0x20 + START 0x10, again
        /// with 0x20000 added.
        /// </summary>
        private const uint SERVICE_GENERIC_EXECUTE = 0x00020170;
        /// <summary>
        /// This is only SERVICE_CHANGE_CONFIG 0x02 plus 0x20000. The 0x10000 bit appears only in
        /// the standard table and never in the custom one.
        /// </summary>
        private const uint SERVICE_GENERIC_WRITE = 0x00020002;

        /// <summary>
        /// Constructor for ServiceAccessSpecifierCreator.
        /// </summary>
        public ServiceAccessSpecifierCreator()
            : base(new AccessMapper(standardMappings), new AccessMapper(customMappings))
        {
        }

        /// <summary>
        /// Standard access mappings.
        /// </summary>
        private static Mapping[] standardMappings =
        {
            new Mapping(SERVICE_ALL_ACCESS, ServicesGroupedAccess.FullControl),
            new Mapping(SERVICE_GENERIC_READ, ServicesGroupedAccess.Read),
            new Mapping(SERVICE_GENERIC_EXECUTE, ServicesGroupedAccess.StartStopandPause),
            new Mapping(SERVICE_GENERIC_WRITE, ServicesGroupedAccess.Write),
            new Mapping(0x00010000, ServicesGroupedAccess.Delete)
        };

        /// <summary>
        /// Custom access mappings.
        /// </summary>
        private static Mapping[] customMappings =
        {
            new Mapping(SERVICE_QUERY_CONFIG, ServicesIndividualAccess.Querytemplate),
            new Mapping(SERVICE_CHANGE_CONFIG, ServicesIndividualAccess.Changetemplate),
            new Mapping(SERVICE_QUERY_STATUS, ServicesIndividualAccess.Querystatus),
            new Mapping(SERVICE_ENUMERATE_DEPENDENTS, ServicesIndividualAccess.Enumeratedependants),
            new Mapping(SERVICE_START, ServicesIndividualAccess.Start),
            new Mapping(SERVICE_STOP, ServicesIndividualAccess.Stop),
            new Mapping(SERVICE_PAUSE_CONTINUE, ServicesIndividualAccess.Pauseandcontinue),
            new Mapping(SERVICE_INTERROGATE, ServicesIndividualAccess.Interrogate),
            new Mapping(SERVICE_USER_DEFINED_CONTROL, ServicesIndividualAccess.Userdefinedcontrol),
        new Mapping(0x00020000, ServicesIndividualAccess.Readpermissions),
            new Mapping(0x00040000, ServicesIndividualAccess.Changepermissions),
            new Mapping(0x00080000, ServicesIndividualAccess.Takeownership)
        };
    }
}
