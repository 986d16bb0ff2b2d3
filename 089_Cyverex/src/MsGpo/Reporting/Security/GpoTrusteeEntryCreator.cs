using System;
using System.Security;
using System.Security.AccessControl;
using System.Collections.Generic;

namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// Builds one permissions entry per trustee SID for a GPO DACL, instead of one per ACE.
    /// </summary>
    public class GpoTrusteeEntryCreator
    {
        private List<GpoPermissions> permissions;

        /// <summary>
        /// Initializes a new instance of the GpoTrusteeEntryCreator class by
        /// passing instance of RawAcl class and server.
        /// </summary>
        /// <param name="server">Name of server</param>
        internal GpoTrusteeEntryCreator(RawAcl aces, string server)
        {
            permissions = new List<GpoPermissions>();
            Dictionary<String, GpoPermissions> trusteeMap = new Dictionary<String, GpoPermissions>();
            // Walks the ACL backwards, so the ACE nearest the front is added last and wins any
            // right it shares with a later ACE.
            for (int i = aces.Count - 1; i >= 0; --i)
            {
                // ACEs without a SID (not KnownAce) are dropped.
                KnownAce ace = aces[i] as KnownAce;
                if (ace != null)
                {
                    String sid = ace.SecurityIdentifier.Value;
                    if(trusteeMap.ContainsKey(sid))
                    {
                        trusteeMap[sid].Add(ace);
                    }
                    else
                    {
                        trusteeMap.Add(sid, new GpoPermissions(ace, server));
                    }
                }
            }
            // Dictionary order decides the order of entries in the report.
            foreach (KeyValuePair<String, GpoPermissions> entry in trusteeMap)
            {
                GpoPermissions permObj = entry.Value;
                // Trustees whose ACEs name none of the tracked rights, or whose merged flags do
                // not apply to the object itself, are left out.
                if (!permObj.IsUndetermined() && new Applicability(permObj.aceFlags).ToSelf)
                {
                    permissions.Add(permObj);
                }
            }
        }

        /// <summary>
        /// This function returns total count of permissions obtained after analysis.
        /// </summary>
        /// <returns>Total count of permissions</returns>
        public int GetCount()
        {
            return permissions.Count;
        }


        /// <summary>
        /// This function returns instance of TrusteePermissionsEntry at index idx from permissions.
        /// </summary>
        /// <param name="idx">index of the member to be accessed</param>
        /// <returns>Instance of TrusteePermissionsEntry</returns>
        internal TrusteePermissionsEntry GetEntry(int idx)
        {
            // Use zero-based index
            return permissions[idx].GetPermissionsEntry();
        }
    }
}
