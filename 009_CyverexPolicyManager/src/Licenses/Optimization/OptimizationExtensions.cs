/*
 * Extension methods that read a licensed user's assigned licenses and mailbox data for the
 * optimizer, comparing license ids without regard to case and splitting the user's licenses into
 * configured source licenses and all others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Cyverex.PolicyManager.Model;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
    internal static class OptimizationExtensions
    {
        /// <summary>
        /// True when any listed license is among the user's assigned license ids, ignoring case;
        /// null or empty on either side gives false.
        /// </summary>
        internal static bool HasSourceLicenses(this LicensedObject user, List<string> licenses)
        {
            if (licenses == null || licenses.Count == 0)
                return false;
            string[] assignedLicenses = user.AssignedLicenses?.Select(a => a.Id).ToArray();
            if (assignedLicenses == null || assignedLicenses.Length == 0)
                return false;
            foreach (string item in licenses)
            {
                if (assignedLicenses.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a, item)))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// A user with no MbxInfo entry counts as a user mailbox; otherwise the stored mbxType must
        /// equal "UserMailbox", ignoring case.
        /// </summary>
        internal static bool IsUserMailbox(this LicensedObject user)
        {
            JsonBlobStore blob;
            if (!user.Data.TryGetValue("MbxInfo", out blob) || blob == null)
                return true;
            string mbxType = blob.GetString("mbxType");
            return StringComparer.OrdinalIgnoreCase.Equals("UserMailbox", mbxType);
        }

        /// <summary>
        /// Splits the user's licenses into configured source licenses and the rest. Both arrays
        /// stay null when no source licenses are configured or the user has none. Intersect keeps
        /// the source list's order without duplicates, and Except also drops duplicates.
        /// </summary>
        internal static LicenseInfo GetLicenseInfo(this LicensedObject user, OptimizationContext context)
        {
            LicenseInfo result = new LicenseInfo();
            List<string> sourceLicenses = context.SourceLicenses;
            if (sourceLicenses == null || sourceLicenses.Count == 0)
                return result;
            string[] assignedLicenses = user.AssignedLicenses?.Select(a => a.Id).ToArray();
            if (assignedLicenses == null || assignedLicenses.Length == 0)
                return result;
            result.SourceLicenses = sourceLicenses.Intersect(assignedLicenses, StringComparer.OrdinalIgnoreCase).ToArray();
            result.OtherLicenses = assignedLicenses.Except(result.SourceLicenses, StringComparer.OrdinalIgnoreCase).ToArray();
            return result;
        }

        internal sealed class LicenseInfo
        {
            public string[] SourceLicenses;
            public string[] OtherLicenses;
        }
    }
}
