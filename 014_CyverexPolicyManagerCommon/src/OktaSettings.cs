using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Okta sign-in settings: the Okta domain and authorization server, the app's client id and secret, and the
    /// claims that anchor a user to AD and to Microsoft 365.
    /// </summary>
    [DataContract]
    public class OktaSettings
    {
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string AuthServer { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public string ClientSecret { get; set; }

        [DataMember]
        public string Anchor { get; set; }

        [DataMember]
        public string AdAnchor { get; set; }

        [DataMember]
        public string Ms365Anchor { get; set; }
    }
}
