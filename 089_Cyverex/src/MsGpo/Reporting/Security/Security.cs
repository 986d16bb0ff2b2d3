/*
 * Declares the enums that the Group Policy security types XML uses for permission kind, audit
 * outcome and access rights on files, registry keys, services, GPOs and software installation,
 * along with object-kind codes. Enums with an XmlType attribute serialize under the Security types
 * namespace, using the schema type name given by TypeName. Members with XmlEnum serialize as that
 * exact text, spaces and punctuation included. AccessState is internal and so visible only within
 * this assembly, and ObjectType and SecurityObjectType carry no XML attributes.
 */
using System.Xml.Serialization;

namespace MsGpo.Reporting.Security;

/// <summary>
/// Allowed is 0, so an AccessState field that was never assigned reads as Allowed rather than
/// Undetermined.
/// </summary>
internal enum AccessState {
    Allowed,
    Denied,
    Undetermined,
}

/// <summary>
/// The schema calls this type PermissionTypeEnum, not AllowType, and XML documents and schemas
/// refer to it by that name.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="PermissionTypeEnum")]
public enum AllowType {
    Allow,
    Deny,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="AuditTypeEnum")]
public enum AuditValue {
    Success,
    Failure,
    /// <summary>
    /// All is its own member (2), not Success|Failure, because 0|1 is 1, which is Failure.
    /// </summary>
    All,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="FileGroupedAccessEnum")]
public enum FileGroupedAccess {
    [System.Xml.Serialization.XmlEnumAttribute("Full Control")]
    FullControl,
    Modify,
    [System.Xml.Serialization.XmlEnumAttribute("Read and Execute")]
    ReadandExecute,
    [System.Xml.Serialization.XmlEnumAttribute("List Folder Contents")]
    ListFolderContents,
    Read,
    Write,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="FileIndividualAccessEnum")]
public enum FileIndividualAccess {
    /// <summary>
    /// Deserializing compares each XmlEnum text exactly, so "Traverse Folder/ Execute File" needs
    /// the space after the slash. Members that have XmlEnum never appear in the XML under their C#
    /// names.
    /// </summary>
    [System.Xml.Serialization.XmlEnumAttribute("Traverse Folder/ Execute File")]
    TraverseFolderExecuteFile,
    [System.Xml.Serialization.XmlEnumAttribute("List Folder/ Read Data")]
    ListFolderReadData,
    [System.Xml.Serialization.XmlEnumAttribute("Read Attributes")]
    ReadAttributes,
    [System.Xml.Serialization.XmlEnumAttribute("Read Extended Attributes")]
    ReadExtendedAttributes,
    [System.Xml.Serialization.XmlEnumAttribute("Create Files/ Write Data")]
    CreateFilesWriteData,
    [System.Xml.Serialization.XmlEnumAttribute("Create Folders/ Append Data")]
    CreateFoldersAppendData,
    [System.Xml.Serialization.XmlEnumAttribute("Write Attributes")]
    WriteAttributes,
    [System.Xml.Serialization.XmlEnumAttribute("Write Extended Attributes")]
    WriteExtendedAttributes,
    [System.Xml.Serialization.XmlEnumAttribute("Delete subfolders and files")]
    DeleteSubfoldersAndFiles,
    Delete,
    [System.Xml.Serialization.XmlEnumAttribute("Read Permissions")]
    ReadPermissions,
    [System.Xml.Serialization.XmlEnumAttribute("Change Permissions")]
    ChangePermissions,
    [System.Xml.Serialization.XmlEnumAttribute("Take Ownership")]
    TakeOwnership,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="GPOGroupedAccessEnum")]
public enum GPOGroupedAccess {
    Read,
    [System.Xml.Serialization.XmlEnumAttribute("Edit Settings")]
    EditSettings,
    /// <summary>
    /// The XML text and the identifier differ, since commas and spaces are dropped, so ToString()
    /// returns Editdeletemodifysecurity rather than the XML text.
    /// </summary>
    [System.Xml.Serialization.XmlEnumAttribute("Edit, delete, modify security")]
    Editdeletemodifysecurity,
    Custom,
    [System.Xml.Serialization.XmlEnumAttribute("Apply Group Policy")]
    ApplyGroupPolicy,
}

/// <summary>
/// Values run from 0 to 4 in declaration order and don't line up with SecurityObjectType; for
/// example, casting ObjectType.Registry (1) gives SecurityObjectType.FileObject.
/// </summary>
public enum ObjectType {
    File,
    Registry,
    Service,
    GPO,
    SoftwareInstallation,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="RegistryGroupedAccessEnum")]
public enum RegistryGroupedAccess {
    [System.Xml.Serialization.XmlEnumAttribute("Full Control")]
    FullControl,
    Read,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="RegistryIndividualAccessEnum")]
public enum RegistryIndividualAccess {
    [System.Xml.Serialization.XmlEnumAttribute("Query Value")]
    QueryValue,
    [System.Xml.Serialization.XmlEnumAttribute("Set Value")]
    SetValue,
    [System.Xml.Serialization.XmlEnumAttribute("Create Subkey")]
    CreateSubkey,
    [System.Xml.Serialization.XmlEnumAttribute("Enumerate Subkeys")]
    EnumerateSubkeys,
    Notify,
    [System.Xml.Serialization.XmlEnumAttribute("Create Link")]
    CreateLink,
    Delete,
    [System.Xml.Serialization.XmlEnumAttribute("Read Permissions")]
    ReadPermissions,
    [System.Xml.Serialization.XmlEnumAttribute("Change Permissions")]
    ChangePermissions,
    [System.Xml.Serialization.XmlEnumAttribute("Take Ownership")]
    TakeOwnership,
}

/// <summary>
/// Each nonzero member is a separate bit, so a combination such as FileObject|RegistryKey (5)
/// equals no single member. Without a Flags attribute, ToString() prints such a value as the number
/// 5.
/// </summary>
public enum SecurityObjectType {
    Unknown = 0x0,
    FileObject = 0x1,
    Service = 0x2,
    RegistryKey = 0x4,
    DSObject = 0x8,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="ServicesGroupedAccessEnum")]
public enum ServicesGroupedAccess {
    [System.Xml.Serialization.XmlEnumAttribute("Full Control")]
    FullControl,
    Read,
    [System.Xml.Serialization.XmlEnumAttribute("Start, Stop and Pause")]
    StartStopandPause,
    Write,
    Delete,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="ServicesIndividualAccess")]
public enum ServicesIndividualAccess {
    /// <summary>
    /// These texts are lower case after the first word, as in "Query status". Matching is
    /// case-sensitive, so the XML must keep that casing.
    /// </summary>
    [System.Xml.Serialization.XmlEnumAttribute("Query template")]
    Querytemplate,
    [System.Xml.Serialization.XmlEnumAttribute("Change template")]
    Changetemplate,
    [System.Xml.Serialization.XmlEnumAttribute("Query status")]
    Querystatus,
    [System.Xml.Serialization.XmlEnumAttribute("Enumerate dependants")]
    Enumeratedependants,
    Start,
    Stop,
    [System.Xml.Serialization.XmlEnumAttribute("Pause and continue")]
    Pauseandcontinue,
    Interrogate,
    [System.Xml.Serialization.XmlEnumAttribute("User-defined control")]
    Userdefinedcontrol,
    Delete,
    [System.Xml.Serialization.XmlEnumAttribute("Read permissions")]
    Readpermissions,
    [System.Xml.Serialization.XmlEnumAttribute("Change permissions")]
    Changepermissions,
    [System.Xml.Serialization.XmlEnumAttribute("Take ownership")]
    Takeownership,
}

/// <summary>
/// Only FullControl has XML text that differs from its name; Read and Write serialize as written.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Types/Security", TypeName="SoftwareInstallationGroupedAccessEnum")]
public enum SoftwareInstallationGroupedAccess {
    [System.Xml.Serialization.XmlEnumAttribute("Full Control")]
    FullControl,
    Read,
    Write,
}
