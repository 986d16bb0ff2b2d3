/*
 * Declares the enums that the Windows Firewall settings XML uses for algorithms, rule actions,
 * profiles, interfaces and directions, all in one XML namespace. XmlSerializer writes each member
 * by its name, or by its XmlEnum text where one is given, so the C# identifiers can drop the
 * hyphens the XML keeps. Every enum here ends with an ordinary Unknown member. Values are implicit
 * and follow declaration order, so inserting or reordering members changes the stored integers but
 * not the XML text.
 */
using System.Xml.Serialization;
using System;

namespace MsGpo.Reporting.Extensions.WindowsFirewall;

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum AHHashAlgorithm {
    
    MD5,
    
    SHA1,
    
    /// <summary>
    /// The XML text "SHA-256" maps to SHA256. Deserializing needs an exact match, and XmlSerializer
    /// throws on text that matches no member rather than falling back to Unknown.
    /// </summary>
    [System.Xml.Serialization.XmlEnumAttribute("SHA-256")]
    SHA256,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GMAC-128")]
    AESGMAC128,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GMAC-192")]
    AESGMAC192,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GMAC-256")]
    AESGMAC256,
    
    /// <summary>
    /// Here Unknown is 6, but in ESPHashAlgorithm, which adds three AES-GCM members, Unknown is 9.
    /// Casting AHHashAlgorithm.Unknown to ESPHashAlgorithm therefore gives AESGCM128 (6), so
    /// convert between the two by name, not by integer.
    /// </summary>
    Unknown,
}

/// <summary>
/// No member has an XmlEnum text, so the XML must spell each one exactly as declared, including its
/// casing, for example MachineSHKey.
/// </summary>
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum ConnectionSecurityAuthenticationSuiteMethod {
    
    Anonymous,
    
    MachineKerb,
    
    MachineCert,
    
    MachineSHKey,
    
    MachineNTLM,
    
    UserCert,
    
    UserKerb,
    
    UserNTLM,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum ConnectionSecurityRuleAction {
    
    SecureServer,
    
    Boundary,
    
    Secure,
    
    DoNotSecure,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum ESPHashAlgorithm {
    
    MD5,
    
    SHA1,
    
    [System.Xml.Serialization.XmlEnumAttribute("SHA-256")]
    SHA256,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GMAC-128")]
    AESGMAC128,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GMAC-192")]
    AESGMAC192,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GMAC-256")]
    AESGMAC256,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GCM-128")]
    AESGCM128,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GCM-192")]
    AESGCM192,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GCM-256")]
    AESGCM256,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum EncryptionAlgorithm {
    
    DES,
    
    /// <summary>
    /// A C# identifier can't start with a digit, so the member is named Item3DES while its XML text
    /// stays "3DES".
    /// </summary>
    [System.Xml.Serialization.XmlEnumAttribute("3DES")]
    Item3DES,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-128")]
    AES128,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-192")]
    AES192,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-256")]
    AES256,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GCM-128")]
    AESGCM128,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GCM-192")]
    AESGCM192,
    
    [System.Xml.Serialization.XmlEnumAttribute("AES-GCM-256")]
    AESGCM256,
    
    Unknown,
}

/// <summary>
/// Public is 0, so an unset FirewallProfile field reads as Public, not Unknown.
/// </summary>
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum FirewallProfile {
    
    Public,
    
    Private,
    
    Domain,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum FirewallRuleAction {
    
    Allow,
    
    Block,
    
    ByPass,
    
    Unknown,
}

/// <summary>
/// System.Security.Cryptography.HashAlgorithm has the same name, so a file that imports both
/// namespaces must qualify the reference or it won't compile.
/// </summary>
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum HashAlgorithm {
    
    MD5,
    
    SHA1,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum InterfaceType {
    
    Wireless,
    
    RemoteAccess,
    
    LAN,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum KeyExchangeAlgorithm {
    
    DH1,
    
    DH2,
    
    [System.Xml.Serialization.XmlEnumAttribute("ECDH-256")]
    ECDH256,
    
    [System.Xml.Serialization.XmlEnumAttribute("ECDH-384")]
    ECDH384,
    
    DH2048,
    
    /// <summary>
    /// AHHashAlgorithm uses the same XML text. Each enum type parses only its own values, so the
    /// text resolves through the declared type of the property being read.
    /// </summary>
    [System.Xml.Serialization.XmlEnumAttribute("SHA-256")]
    SHA256,
    
    [System.Xml.Serialization.XmlEnumAttribute("SHA-384")]
    SHA384,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum PerfectForwardSecrecy {
    
    Disable,
    
    EnabledDHFromPhase1,
    
    ReKeyDH1,
    
    ReKeyDH2,
    
    ReKeyDH2048,
    
    ReKeyECDH256,
    
    ReKeyECDH384,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum Protocol {
    
    AH,
    
    ESP,
    
    /// <summary>
    /// AHESP is a separate member with the value 2. It is not AH|ESP, which is 0|1 = 1, the value
    /// of ESP.
    /// </summary>
    AHESP,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum SecurityLevel {
    
    Authenticate,
    
    AuthenticateEncrypt,
    
    Unknown,
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
public enum TrafficDirection {
    
    In,
    
    Out,
    
    Unknown,
}
