using System.Runtime.InteropServices;

namespace ActiveDs
{
    /// <summary>
    /// The creatable ADSI value objects, as the embedded interop types of the ActiveDs library name
    /// them: each is its interface, created from its CLSID with Activator.CreateInstance.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("9068270B-0939-11D1-8BE1-00C04FD8D503")]
    public interface LargeInteger : IADsLargeInteger
    {
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("370DF02E-F934-11D2-BA96-00C04FB6D0D1")]
    public interface DNWithString : IADsDNWithString
    {
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("7E99C0A2-F935-11D2-BA96-00C04FB6D0D1")]
    public interface DNWithBinary : IADsDNWithBinary
    {
    }

    /// <summary>
    /// An ADSI security descriptor (nTSecurityDescriptor values); only its type is checked here.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("B8C787CA-9BDD-11D0-852C-00C04FD8D503")]
    public interface IADsSecurityDescriptor
    {
    }
}
