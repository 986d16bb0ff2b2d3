using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    /// <summary>
    /// A policy manager service the connect dialog lists and remembers: its address (DNS name or IP)
    /// and the name shown for it. Kept in the user settings (ConnectionInformation.LastServicesEx).
    /// </summary>
    public class ConnectionService
    {
        public string DnsOrIp { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// What the connect dialog saves after a successful connection (Settings.ConnectionInformation): the
    /// service, how the user signed in, the protected password when it is to be kept, and the recent services.
    /// </summary>
    public class ConnectionInformation
    {
        public string LastService { get; set; }

        public ConnectionType ConnectionType { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public List<string> LastServices { get; set; }

        public List<ConnectionService> LastServicesEx { get; set; }
    }
}
