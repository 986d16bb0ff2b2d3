/*
 * Keeps directory objects keyed by object GUID, together with lookup tables derived from them and
 * from separately loaded cloud user records, a SKU map and licensing groups. Adding or merging
 * objects rebuilds the UPN, UPN-hash and office-GUID lookups through BuildUpnMap, and
 * AddAnalyticsData then uses the UPN lookup to attach data blobs to matching objects.
 * SetOfficeUsers, SetLicenseMap and SetLicensingGroup each replace their data and set a bit in
 * dataLoadFlags, which the Is...Loaded properties report. GetUserLicensingGroups relies on
 * SetLicensingGroup having run first. The public properties return the live dictionaries, so
 * callers' changes affect this context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Model;

namespace Cyverex.PolicyManager.Helpers
{
    using Resource = Cyverex.Graph.PowerShell.Model.Resource;
    public sealed class AnalyticsContext
    {
        /// <summary>
        /// Each value is a distinct bit, so loads can be recorded independently in one field and
        /// tested with a mask.
        /// </summary>
        [Flags]
        enum DataLoadFlags
        {
            None = 0,
            OfficeUsers = 1,
            LicenseMap = 2,
            GroupBasedLicensing = 4,
        }

        Dictionary<Guid, SaAdObjectInfo> objects = new Dictionary<Guid, SaAdObjectInfo>();
        Dictionary<string, Resource> officeUsers = new Dictionary<string, Resource>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> licenseMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null until SetLicensingGroup assigns it.
        /// </summary>
        Dictionary<Guid, SaLicensingGroup> licensingGroups;
        Dictionary<string, Guid> guidByUpn = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> upnByUpnHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        Dictionary<Guid, string> upnByOfficeId = new Dictionary<Guid, string>();
        Dictionary<string, Guid> officeIdByImmutableId = new Dictionary<string, Guid>();
        /// <summary>
        /// Maps an object's OfficeGuid to its ObjectGuid; BuildUpnMap recreates it.
        /// </summary>
        Dictionary<Guid, Guid> usersByOfficeGuid = new Dictionary<Guid, Guid>();

        Dictionary<string, CollectionInfo> collectionInfo = new Dictionary<string, CollectionInfo>(StringComparer.OrdinalIgnoreCase);

        HashSet<string> excludedUsage = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        DataLoadFlags dataLoadFlags = DataLoadFlags.None;

        public void AddObjectInfoCollection(IEnumerable<SaAdObjectInfo> objects)
        {
            if (objects == null)
            {
                throw new ArgumentNullException("objects");
            }

            foreach (var objectInfo in objects)
            {
                // Add throws on a GUID already present, including one from an earlier call;
                // objects added before the duplicate remain and BuildUpnMap is then skipped.
                this.objects.Add(objectInfo.ObjectGuid, objectInfo);
            }

            // Rebuilt here so the new UPNs can be resolved by AddAnalyticsData and GetUpnByHash.
            BuildUpnMap();
        }

        public Dictionary<Guid, SaAdObjectInfo> Users
        {
            get
            {
                return objects;
            }
        }

        public Dictionary<Guid, Guid> UsersByOfficeGuid
        {
            get
            {
                return usersByOfficeGuid;
            }
        }

        public Dictionary<Guid, string> UpnByOfficeId
        {
            get
            {
                return upnByOfficeId;
            }
        }

        public Dictionary<string, Guid> OfficeIdByImmutableId
        {
            get
            {
                return officeIdByImmutableId;
            }
        }

        public Dictionary<string, Resource> OfficeUsers
        {
            get
            {
                return officeUsers;
            }
        }

        public Dictionary<string, string> LicenseMap
        {
            get
            {
                return licenseMap;
            }
        }

        public Dictionary<string, CollectionInfo> CollectionInfo
        {
            get
            {
                return collectionInfo;
            }
        }

        public IEnumerable<string> ExcludedUsage
        {
            get
            {
                return excludedUsage;
            }
        }

        public Hashtable AdminUnits
        {
            get;
            internal set;
        }

        public bool IsOfficeUsersLoaded
        {
            get
            {
                return (dataLoadFlags & DataLoadFlags.OfficeUsers) == DataLoadFlags.OfficeUsers;
            }
        }
        public void SetOfficeUsers(Resource[] users)
        {
            if (users == null)
            {
                throw new ArgumentNullException("users");
            }

            // The maps are rebuilt from scratch and swapped in afterwards, so earlier Office data
            // is replaced, not merged. A user with a blank UPN is skipped entirely, and a repeated
            // UPN keeps the last user.
            Dictionary<string, Resource> officeUsersMap = new Dictionary<string, Resource>(StringComparer.OrdinalIgnoreCase);
            Dictionary<Guid, string> upnByOfficeIdMap = new Dictionary<Guid, string>();
            Dictionary<string, Guid> officeIdByImmutableIdMap = new Dictionary<string, Guid>();

            foreach (var user in users)
            {
                var immutableId = user.CGraphProperties.Get<string>("onPremisesImmutableId");
                var id = user.CGraphProperties.GetStringValue("id");
                var upn = user.CGraphProperties.Get<string>("userPrincipalName");
                if (!string.IsNullOrWhiteSpace(upn))
                {
                    officeUsersMap[upn] = user;
                    Guid objectId;
                    // The immutable id is recorded only when the id parses as a GUID, so a user
                    // with an unparsable id appears in OfficeUsers but in neither id map.
                    if (!string.IsNullOrWhiteSpace(id) && Guid.TryParse(id, out objectId))
                    {
                        upnByOfficeIdMap[objectId] = upn;

                        if (!string.IsNullOrWhiteSpace(immutableId))
                        {
                            officeIdByImmutableIdMap[immutableId] = objectId;
                        }
                    }
                }
            }

            officeUsers = officeUsersMap;
            upnByOfficeId = upnByOfficeIdMap;
            officeIdByImmutableId = officeIdByImmutableIdMap;

            // The flag is set only after all three maps are assigned.
            dataLoadFlags |= DataLoadFlags.OfficeUsers;
        }

        public bool IsLicenseMapLoaded
        {
            get
            {
                return (dataLoadFlags & DataLoadFlags.LicenseMap) == DataLoadFlags.LicenseMap;
            }
        }

        public void SetLicenseMap(Dictionary<string, string> licenseMap)
        {
            if (licenseMap == null)
            {
                throw new ArgumentNullException("licenseMap");
            }

            // The caller's dictionary is kept as is, so its own comparer governs ResolveIdBySkuId,
            // not the case-insensitive one from the field initializer.
            this.licenseMap = licenseMap;

            dataLoadFlags |= DataLoadFlags.LicenseMap;
        }

        public bool IsGroupBasedLicensingLoaded
        {
            get
            {
                return (dataLoadFlags & DataLoadFlags.GroupBasedLicensing) == DataLoadFlags.GroupBasedLicensing;
            }
        }

        internal void SetLicensingGroup(Dictionary<Guid, SaLicensingGroup> groupsMap)
        {
            if (groupsMap == null)
            {
                throw new ArgumentNullException("groupsMap");
            }

            licensingGroups = groupsMap;

            dataLoadFlags |= DataLoadFlags.GroupBasedLicensing;
        }

        public void MergeCollectedObjects(IEnumerable<SaAdObjectInfo> collectedObjects, string tag)
        {
            if (collectedObjects == null)
            {
                throw new ArgumentNullException("collectedObjects");
            }

            Dictionary<Guid, SaAdObjectInfo> updated = new Dictionary<Guid, SaAdObjectInfo>();
            foreach (var cao in collectedObjects)
            {
                // Each incoming object is mutated with the tag; a GUID repeated among them makes
                // Add throw before objects is touched.
                cao.Tag = tag;
                updated.Add(cao.ObjectGuid, cao);
            }

            // A null tag keeps every existing object except those tagged "1"; a non-null tag
            // carries over only existing objects whose Tag is null. Example: existing A (Tag
            // null), B ("1"), C ("x"), incoming {C}, tag "t": result is incoming C plus A retagged
            // "t"; B is dropped. With tag null and no incoming objects, A and C are carried over
            // with Tag null and B is dropped.
            bool doNotReplace = tag == null;

            foreach (var keyPair in objects)
            {
                if (doNotReplace && keyPair.Value.Tag == "1")
                {
                    continue;
                }

                if (doNotReplace || keyPair.Value.Tag == null)
                {
                    if (!updated.ContainsKey(keyPair.Value.ObjectGuid))
                    {
                        keyPair.Value.Tag = tag;
                        // Every carried-over object gets Flags 100, overwriting its previous
                        // value.
                        keyPair.Value.Flags = 100L;

                        updated.Add(keyPair.Key, keyPair.Value);
                    }
                }
            }

            // Existing objects that were not carried over leave the context here.
            objects = updated;

            BuildUpnMap();
        }

        public void ClearAnalyticsData(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            foreach (var keyPair in objects)
            {
                // Data is keyed by blob Id, the key AddAnalyticsData writes under.
                keyPair.Value.Data.Remove(name);
            }
        }

        public int AddAnalyticsData(Dictionary<string, JsonBlobStore> usersData)
        {
            if (usersData == null)
            {
                throw new ArgumentNullException("usersData");
            }

            int result = 0;
            foreach (var pair in usersData)
            {
                Guid objectGuid;
                SaAdObjectInfo objectInfo;
                // Keys are matched to UPNs case-insensitively; unknown UPNs are skipped and not
                // counted. The blob is stored under its own Id, replacing any earlier blob with
                // that Id, and the return value counts attached blobs.
                if (guidByUpn.TryGetValue(pair.Key, out objectGuid) && objects.TryGetValue(objectGuid, out objectInfo))
                {
                    objectInfo.Data[pair.Value.Id] = pair.Value;
                    result++;
                }
            }

            return result;
        }

        public void RemoveUsage(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // Names are compared case-insensitively and are exposed through ExcludedUsage.
            if (!excludedUsage.Contains(name))
            {
                excludedUsage.Add(name);
            }
        }

        /// <summary>
        /// Returns the input unchanged when it is null or has no mapping: with "abc" absent from
        /// the map, "abc" comes back.
        /// </summary>
        public string ResolveIdBySkuId(string skuId)
        {
            if (skuId == null)
            {
                return skuId;
            }

            string skuPartNumber;
            if (!licenseMap.TryGetValue(skuId, out skuPartNumber))
            {
                return skuId;
            }

            return skuPartNumber;
        }

        /// <summary>
        /// Blank input and unknown hashes both yield null; TryGetValue leaves upn null on a miss.
        /// </summary>
        public string GetUpnByHash(string upnHash)
        {
            if (string.IsNullOrWhiteSpace(upnHash))
            {
                return null;
            }

            string upn;
            upnByUpnHash.TryGetValue(upnHash, out upn);
            return upn;
        }

        internal IEnumerable<Guid> GetUserLicensingGroups(Guid userId)
        {
            var result = new List<Guid>();
            // Must run after SetLicensingGroup, since licensingGroups is null before that. Groups
            // with null Members are skipped.
            foreach (var group in licensingGroups.Values)
            {
                SaLicensingGroupMember member;
                if (group.Members != null && group.Members.TryGetValue(userId, out member))
                {
                    result.Add(group.Id);
                }
            }

            return result;
        }

        private void BuildUpnMap()
        {
            // Built into fresh maps and assigned afterwards, so the old lookups are fully
            // replaced. A UPN shared by several objects, ignoring case, maps to the last one
            // enumerated.
            var upnMap = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var upnByUpnHashMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MD5Hasher hasher = new MD5Hasher(false);
            foreach (var keyPair in objects)
            {
                var upn = keyPair.Value.Upn;
                if (!string.IsNullOrWhiteSpace(upn))
                {
                    upnMap[upn] = keyPair.Value.ObjectGuid;

                    // Hashes that come back blank are not recorded, so such UPNs cannot be found
                    // by GetUpnByHash.
                    if (!string.IsNullOrWhiteSpace(hasher.GetHash(upn)))
                        upnByUpnHashMap[hasher.GetHash(upn)] = upn;
                }
            }

            guidByUpn = upnMap;
            upnByUpnHash = upnByUpnHashMap;

            var map = new Dictionary<Guid, Guid>();
            foreach (var keyPair in objects)
            {
                // Objects without an OfficeGuid are left out; a repeated OfficeGuid keeps the last
                // object.
                if (keyPair.Value.OfficeGuid.HasValue)
                {
                    map[keyPair.Value.OfficeGuid.Value] = keyPair.Value.ObjectGuid;
                }
            }

            usersByOfficeGuid = map;
        }
    }
}
