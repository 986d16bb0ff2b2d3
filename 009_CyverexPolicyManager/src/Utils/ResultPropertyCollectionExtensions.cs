using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

namespace Cyverex.PolicyManager.Utils
{
    /// <summary>
    /// Typed reads of an LDAP search result's properties (objectGUID, objectSid, tokenGroups, ...); a property the
    /// result does not hold reads as null.
    /// </summary>
    internal static class ResultPropertyCollectionExtensions
    {
        public static string GetStringValue(this ResultPropertyCollection properties, string name)
        {
            var values = GetValues(properties, name);
            return values == null ? null : values[0]?.ToString();
        }

        public static Guid? GetGuidValue(this ResultPropertyCollection properties, string name)
        {
            var values = GetValues(properties, name);
            return values?[0] is byte[] bytes && bytes.Length == 16 ? new Guid(bytes) : (Guid?)null;
        }

        public static SecurityIdentifier GetSidValue(this ResultPropertyCollection properties, string name)
        {
            var values = GetValues(properties, name);
            return values?[0] is byte[] bytes ? new SecurityIdentifier(bytes, 0) : null;
        }

        public static List<SecurityIdentifier> GetSidValues(this ResultPropertyCollection properties, string name)
        {
            var values = GetValues(properties, name);
            if (values == null)
                return null;

            var sids = new List<SecurityIdentifier>();
            foreach (var value in values)
            {
                if (value is byte[] bytes)
                    sids.Add(new SecurityIdentifier(bytes, 0));
            }

            return sids;
        }

        private static ResultPropertyValueCollection GetValues(ResultPropertyCollection properties, string name)
        {
            if (properties == null || !properties.Contains(name))
                return null;

            var values = properties[name];
            return values.Count == 0 ? null : values;
        }
    }
}
