/*
 * Fetches typed controls from LDAP requests and responses, and builds one response control type by
 * hand from its raw encoded value.
 */
using System.DirectoryServices.Protocols;
using Cyverex.ServiceManager.ActiveDirectory.Ldap;

namespace Cyverex.ServiceManager.ActiveDirectory.Extensions;

internal static class LdapExtensions
{
    internal static T? GetControl<T>(this SearchResponse ldapResponse) where T : DirectoryControl
    {
        // The library does not produce this type, so the raw control is located by its OID and
        // decoded here.
        if (typeof(T) == typeof(DirSyncExResponseControl))
        {
            var control = ldapResponse.Controls.FirstOrDefault(item => item.Type == "1.2.840.113556.1.4.2090");
            if (control == null)
                return default;

            // Decodes two integers and an octet string: a non-zero first value sets moreData, the
            // second is the unit count, and the third is the byte payload.
            var values = BerConverter.Decode("{iiO}", control.GetValue());
            var moreData = (int)values![0]! != 0;
            var unitsReturned = (int)values[1]!;
            return (T)(DirectoryControl)new DirSyncExResponseControl(
                (byte[])values[2]!,
                moreData,
                unitsReturned,
                control.IsCritical,
                control.GetValue());
        }

        return ldapResponse.Controls.OfType<T>().FirstOrDefault();
    }

    internal static T? GetControl<T>(this DirectoryRequest ldapRequest) where T : DirectoryControl
    {
        return ldapRequest.Controls.OfType<T>().FirstOrDefault();
    }
}
