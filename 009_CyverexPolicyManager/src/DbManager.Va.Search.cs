/*
 * Deletes and searches virtual attributes stored in the SQLite VA database. Every local database
 * step runs while holding _dbLockerMutexVa and releases it in a finally block. Both search methods
 * forward the call to the publisher when this node is a Subscriber, and they expect the result
 * back as JSON under "DictionaryListVaData". Locally, they turn attribute names into attribute ids
 * using GetVirtualAttributes, then pass a map of every known attribute to a VaDb instance for the
 * search. Unlike deletion, the search failures are rethrown after being logged.
 */
using Cyverex.Core;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Exceptions;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.DB;
using Cyverex.PolicyManager.DB.Authorization;
using Cyverex.PolicyManager.DB.Va;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using DbType = Cyverex.PolicyManager.Common.DbType;

namespace Cyverex.PolicyManager
{
    public partial class DbManager //virtual attributes
    {
        public bool DeleteVirtualAttributes(List<Guid> objectIds)
        {
            // Either of these two VirtualAttributesDefs ids in the list makes the whole call
            // return false, and nothing is deleted, not even the other ids.
            if(objectIds.Contains(VirtualAttributesDefs.csvaIsSuspendedId) || objectIds.Contains(VirtualAttributesDefs.csvaSuspendInformationId))
            {
                ///not allowed
                return false;
            }

            try
            {
                // Each Guid is quoted and the quoted values are joined with commas. For two ids
                // this gives "'id1','id2'", which is one literal list for the IN clause.
                var attrIds = string.Join(",", objectIds.Select(b => "'" + b.ToString() + "'").ToList());
                PolicyManagerWindowsService.GetLog().Trace("DeleteVirtualAttributes>>:{0}", attrIds);
                _dbLockerMutexVa.WaitOne();
                using (var connection = new SQLiteConnection(string.Format(CultureInfo.InvariantCulture, "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.VaDb))))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand("DELETE from vaAttributesDb where vaId IN (@parameter0);", connection))
                    {
                        // The placeholder is replaced in the command text instead of being bound,
                        // because a single parameter cannot expand into several IN values.
                        command.CommandText = command.CommandText.Replace("@parameter0", attrIds);
                        int deletedCount = command.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("DeleteVirtualAttributes result:{0}", deletedCount);
                    }
                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                PolicyManagerWindowsService.GetLog().Trace(exception, "DeleteVirtualAttributes>>");
                // Any database failure is reported as false. The mutex is still released in the
                // finally block.
                return false;
            }
            finally
            {
                _dbLockerMutexVa.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("DeleteVirtualAttributes<<");

            // true means the command ran. It does not mean any rows were removed; deletedCount is
            // only traced.
            return true;
        }
        public Dictionary<string, List<VaData>> SearchByVirtualAttribute(VaData vaData, VaSystemEnum? targetSystem,string tag)
        {

            if (vaData == null)
                throw new ArgumentNullException(nameof(vaData));

            ReplicationSettings replicationSettings = GetReplicationSettings(false);
            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // A Subscriber sends the search to the publisher. A null targetSystem is sent as a
                // null value, and any other value is sent as its enum name.
                var accessPvs = CPSHost.ExecuteOnPublisher(this, "SearchByVA", new List<AdvPv> {
                                                                    new AdvPv { 
                                                                        Name = "VaData",
                                                                        Value = Newtonsoft.Json.JsonConvert.SerializeObject(vaData) 
                                                                    },
                                                                    new AdvPv {
                                                                        Name = "VaTargetSystem",
                                                                        Value = targetSystem == null ? null : targetSystem.ToString()
                                                                    },
                                                                    new AdvPv {
                                                                        Name = "Tag",
                                                                        Value = tag
                                                                    }});
                if (accessPvs != null && accessPvs.Count > 0)
                {
                    var p = accessPvs.Find(x => x.Name == "DictionaryListVaData");
                    if (p != null && !string.IsNullOrWhiteSpace(p.Value))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<VaData>>>(p.Value);
                    }
                }
                throw new Exception("SearchByVirtualAttribute");
            }

            PolicyManagerWindowsService.GetLog().Trace("SearchByVirtualAttribute>>");
            Dictionary<string, List<VaData>> result = null;

            var _rawAttributeIds = new Dictionary<Guid, VirtualAttribute>();
            string attrId = null;
            VaTypeEnum AttrType = VaTypeEnum.String;
            var allAttrRaw = this.GetVirtualAttributes();
            if(allAttrRaw != null)
            {
                foreach(var vaRaw in allAttrRaw)
                {
                    // The name comparison ignores case. If several attributes share the name, the
                    // last one sets attrId and AttrType. If none match, attrId stays null and the
                    // type stays String.
                    if (StringComparer.OrdinalIgnoreCase.Equals(vaData.AttrName, vaRaw.Name))
                    {
                        attrId = vaRaw.AttributeId.ToString();
                        AttrType = vaRaw.Type;
                    }
                    // Every attribute goes into the map, not only the matched one, and the whole
                    // map is passed to VaDb.SearchAll.
                    _rawAttributeIds[vaRaw.AttributeId] = vaRaw;
                }
            }

            try
            {
                _dbLockerMutexVa.WaitOne();
                VaDb VaDb = new VaDb(GetDbFileName(DbType.VaDb), ReleaseCounter);
                object searchValue = null;
                // The attribute type decides which VaData field is searched. String uses ValueStr,
                // Integer and DateTime use ValueInt, and Guid uses ValueBlob.
                switch (AttrType)
                {
                    case VaTypeEnum.String:
                        {
                            searchValue = vaData.ValueStr; //as string
                        }
                        break;
                    case VaTypeEnum.Integer:
                    case VaTypeEnum.DateTime://datetime in int ticks
                        {
                            searchValue = vaData.ValueInt; //as int64
                        }
                        break;
                    case VaTypeEnum.Guid://guid in Blob
                        {
                            searchValue = vaData.ValueBlob; //as byte[];
                        }
                        break;
                    default:
                        {
                            // Any other type throws inside the try, so it is traced and rethrown
                            // like a database error.
                            throw new NotSupportedException();
                        }
                }
                result = VaDb.SearchAll(_rawAttributeIds, attrId, AttrType, searchValue, targetSystem);
            }
            catch (Exception exc)
            {
                PolicyManagerWindowsService.GetLog().Trace(exc, "SearchByVirtualAttribute | ");
                // Unlike DeleteVirtualAttributes, search errors reach the caller after being
                // traced.
                throw;
            }
            finally
            {
                _dbLockerMutexVa.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("SearchByVirtualAttribute<<");

            return result;
        }
        public Dictionary<string, List<VaData>> SearchForPresentVirtualAttributes(IEnumerable<string> attributeNames, VaSystemEnum? targetSystem)
        {

            if (attributeNames == null)
                throw new ArgumentNullException(nameof(attributeNames));

            ReplicationSettings replicationSettings = GetReplicationSettings(false);
            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                var accessPvs = CPSHost.ExecuteOnPublisher(this, "SearchByVaPresent", new List<AdvPv> {
                                                                    new AdvPv {
                                                                        Name = "VaNames",
                                                                        Value = Newtonsoft.Json.JsonConvert.SerializeObject(attributeNames.ToList())
                                                                    },
                                                                    new AdvPv {
                                                                        Name = "VaTargetSystem",
                                                                        Value = targetSystem == null ? null : targetSystem.ToString()
                                                                    }});
                if (accessPvs != null && accessPvs.Count > 0)
                {
                    var p = accessPvs.Find(x => x.Name == "DictionaryListVaData");
                    if (p != null && !string.IsNullOrWhiteSpace(p.Value))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<VaData>>>(p.Value);
                    }
                }
                throw new Exception("SearchByVirtualAttribute");
            }

            PolicyManagerWindowsService.GetLog().Trace("SearchForPresentVirtualAttributes>>");
            Dictionary<string, List<VaData>> result = null;

            var _rawAttributeIds = new Dictionary<Guid, VirtualAttribute>();
            var attrIds = new List<string>();
            var allAttrRaw = this.GetVirtualAttributes();
            if (allAttrRaw != null)
            {
                foreach (var vaRaw in allAttrRaw)
                {
                    // An attribute's id is collected when its name matches any requested name,
                    // ignoring case. Requested names with no matching attribute add nothing to
                    // attrIds.
                    if (attributeNames.Any(a =>StringComparer.OrdinalIgnoreCase.Equals(a, vaRaw.Name)))
                    {
                        attrIds.Add(vaRaw.AttributeId.ToString());
                    }
                    _rawAttributeIds[vaRaw.AttributeId] = vaRaw;
                }
            }

            try
            {
                _dbLockerMutexVa.WaitOne();
                VaDb VaDb = new VaDb(GetDbFileName(DbType.VaDb), ReleaseCounter);
                // attrIds may hold several ids, or none, and VaDb.SearchVaPresent receives them
                // together with the full attribute map.
                result = VaDb.SearchVaPresent(_rawAttributeIds, attrIds, targetSystem);
            }
            catch (Exception exc)
            {
                PolicyManagerWindowsService.GetLog().Trace(exc, "SearchForPresentVirtualAttributes | ");
                throw;
            }
            finally
            {
                _dbLockerMutexVa.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("SearchForPresentVirtualAttributes<<");

            return result;
        }

    }
}
