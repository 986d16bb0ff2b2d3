/*
 * Five uint serial and timing fields, then two DNS_COMPLEX_NAME values for the server and email.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_RECORD_SOA
    {
        public uint SerialNo;
        public uint Refresh;
        public uint Retry;
        public uint Expire;
        public uint MinimumTtl;
        public DNS_COMPLEX_NAME NamePrimaryServer;
        public DNS_COMPLEX_NAME ZoneAdministratorEmail;
    }
}
