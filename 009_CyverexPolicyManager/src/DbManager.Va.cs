/*
 * Stores, reads and prunes virtual attribute values kept in the VA SQLite database. Each public
 * method first reads the replication settings. On a Subscriber it JSON-encodes its arguments as
 * name/value pairs, forwards the call to the publisher, and decodes one named entry from the
 * reply, throwing if that entry is missing. Otherwise it works on the local VA database file,
 * opening a new connection for each query, and holds _dbLockerMutexVa around every write. Removal
 * is two-phase: an object first reported missing is stamped into vaNotFoundObjectsDb, and it is
 * purged from both tables only once that stamp is older than the given period.
 * GetVAObjectsMarkedToDeleteIds exposes that pending set.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.DB.Va;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Remove objects which not found in the system during the agreed period.
        /// </summary>
        /// <param name="removedObjects">Removed objects.</param>
        /// <param name="varRecoveredLst">Virtual attributes recovered.</param>
        /// <param name="period">Period in days of sysc.</param>
        /// <returns>Number of removed objects.</returns>
        public int RemoveRecordsForDeletedVaObjects(List<Guid> removedObjects, int period,
            List<Guid> varRecoveredLst)
        {
            // if replication mode, redirect to Publisher
            var replSetting = GetReplicationSettings();
            // Only the Subscriber role forwards; null settings or any other role fall through to
            // the local database branch.
            if (replSetting != null && replSetting.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // Each argument travels as a JSON string under the names id, Period and
                // RecoverIds, so renaming them changes what the publisher receives.
                var res = CPSHost.ExecuteOnPublisher(this,
                    nameof(RemoveRecordsForDeletedVaObjects),
                    new List<AdvPv> { new AdvPv {Name="id", Value=JsonConvert.SerializeObject(removedObjects)},
                        new AdvPv{Name="Period",Value=JsonConvert.SerializeObject(period) },
                        new AdvPv { Name = "RecoverIds", Value = JsonConvert.SerializeObject(varRecoveredLst) }});
                if (res != null && res.Count > 0)
                {
                    // Only the entry named "Result" is read; any other entries in the reply are
                    // ignored.
                    var mm = res.Find(x => x.Name == "Result");
                    if (mm != null && !String.IsNullOrWhiteSpace(mm.Value))
                    {
                        return JsonConvert.DeserializeObject<int>(mm.Value);
                    }
                }
                // Reached when the reply is null, empty, has no Result entry or has a blank value;
                // the exception message is just the method name.
                throw new Exception(nameof(RemoveRecordsForDeletedVaObjects));
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace($"{nameof(RemoveRecordsForDeletedVaObjects)}>>");

                // Recovered objects leave the not-found table before the removal pass. Their
                // deletion clock is discarded, and if they also appear in removedObjects they are
                // re-stamped below with the current time instead of keeping their old stamp.
                if (varRecoveredLst.Count > 0)
                {
                    PolicyManagerWindowsService.GetLog().Trace($"{nameof(RemoveRecordsForDeletedVaObjects)}>> Recover");
                    try
                    {
                        // Every write to the VA database in this class is taken under this one
                        // mutex, so writes from different callers do not interleave.
                        _dbLockerMutexVa.WaitOne();
                        using (var connection = new SQLiteConnection(
                            $"Data Source={GetDbFileName(DbType.VaDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                        {
                            connection.Open();
                            using (var command = new SQLiteCommand(
                                "DELETE from vaNotFoundObjectsDb where vaObjectId IN (@parameter0);",
                                connection))
                            {
                                // Each Guid becomes a quoted literal, and Guid.ToString gives
                                // lower-case hex. For two ids the text is 'x','y', spliced into
                                // the IN list, because one bound parameter can hold only a single
                                // value.
                                var idLst = String.Join(",",
                                    varRecoveredLst.Select(b => $"'{b.ToString()}'").ToList());
                                PolicyManagerWindowsService.GetLog()
                                    .Trace($"{nameof(RemoveRecordsForDeletedVaObjects)}>> Recover Ids: {idLst}");
                                command.CommandText = command.CommandText.Replace("@parameter0", idLst);
                                command.ExecuteNonQuery();
                            }

                            connection.Close();
                        }
                    }
                    catch (Exception exc)
                    {
                        // A failure to clear recovered ids is only logged, and the method goes on
                        // to the removal pass.
                        PolicyManagerWindowsService.GetLog().Trace(exc,
                            $"{nameof(RemoveRecordsForDeletedVaObjects)} | Delete records");
                    }
                    finally
                    {
                        _dbLockerMutexVa.ReleaseMutex();
                    }
                }

                // Maps each lower-cased object id to the time it was first recorded as not found.
                var vaNotFoundObjects = new Dictionary<string, DateTime>();
                using (var connection = new SQLiteConnection(
                           $"Data Source={GetDbFileName(DbType.VaDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand("select * from 'vaNotFoundObjectsDb' where vaObjectId IN (@parameter0);",
                               connection))
                    {
                        var idLst = String.Join(",", removedObjects.Select(b => $"'{b.ToString()}'").ToList());
                        command.CommandText = command.CommandText.Replace("@parameter0", idLst);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord row in reader)
                            {
                                // Keys are lower-cased so they match rmod below, whatever case the
                                // stored ids use.
                                vaNotFoundObjects[((string) row["vaObjectId"]).ToLower()] =
                                    (DateTime) row["NotFoundTimeStamp"];
                            }
                        }
                    }

                    connection.Close();
                }


                // ts stamps newly missing objects, and tsrm is the expiry cutoff. With period 30
                // and today as day 100, an object first missed before day 70 is due for removal.
                var ts = DateTime.Now;
                var tsrm = DateTime.Now.AddDays(-1 * period);

                var vaInsertNotFoundObjects = new List<string>();
                var vaRemoveObjects = new List<string>();
                // Each id has one of three outcomes. If it is untracked it is queued for insert.
                // If it is tracked with a stamp older than tsrm it is queued for delete. If it is
                // tracked within the period nothing changes, so its original stamp keeps ageing.
                foreach (var rmo in removedObjects)
                {
                    var rmod = rmo.ToString().ToLower();
                    if (!vaNotFoundObjects.ContainsKey(rmod))
                    {
                        // new removed object
                        vaInsertNotFoundObjects.Add(rmod);
                    }
                    else if (vaNotFoundObjects[rmod] < tsrm)
                    {
                        //TO DELETE
                        vaRemoveObjects.Add(rmod);
                    }
                }

                try
                {
                    _dbLockerMutexVa.WaitOne();
                    // When nothing is new and nothing has expired, no connection is opened,
                    // although the mutex is still taken and released.
                    if (vaRemoveObjects.Count > 0 || vaInsertNotFoundObjects.Count > 0)
                    {
                        using (var connection = new SQLiteConnection(
                                   $"Data Source={GetDbFileName(DbType.VaDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                        {
                            connection.Open();
                            // One transaction covers both deletes and all inserts, so the batch is
                            // applied completely or not at all.
                            using (var transaction = connection.BeginTransaction())
                            {
                                if (vaRemoveObjects.Count > 0)
                                {
                                    var idLst = String.Join(",",
                                        vaRemoveObjects.Select(b => $"'{b.ToString()}'").ToList());

                                    // An expired object is dropped from the tracking table and
                                    // from vaObjectsDb, which removes all of its stored attribute
                                    // values. Both statements use the same idLst.
                                    using (var command = new SQLiteCommand(
                                               "DELETE from vaNotFoundObjectsDb where vaObjectId IN (@parameter0);",
                                               connection))
                                    {
                                        command.Transaction = transaction;
                                        command.CommandText = command.CommandText.Replace("@parameter0", idLst);
                                        command.ExecuteNonQuery();
                                    }

                                    using (var command =
                                           new SQLiteCommand("DELETE from vaObjectsDb where vaObjectId IN (@parameter0);",
                                               connection))
                                    {
                                        command.Transaction = transaction;
                                        command.CommandText = command.CommandText.Replace("@parameter0", idLst);
                                        command.ExecuteNonQuery();
                                    }
                                }

                                if (vaInsertNotFoundObjects.Count > 0)
                                {
                                    foreach (var va in vaInsertNotFoundObjects)
                                    {
                                        // Inserts use bound parameters, one row per id. Every new
                                        // row gets the same ts, so objects missed in the same run
                                        // expire together.
                                        using (var command =
                                               new SQLiteCommand(
                                                   "INSERT INTO 'vaNotFoundObjectsDb' ('vaObjectId','NotFoundTimeStamp') VALUES (@parameter0,@parameter1);",
                                                   connection))
                                        {
                                            command.Transaction = transaction;
                                            command.Parameters.Add(new SQLiteParameter("@parameter0", va.ToLower()));
                                            command.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(ts)));
                                            command.ExecuteNonQuery();
                                        }
                                    }
                                }

                                transaction.Commit();
                            }

                            connection.Close();
                        }
                    }
                }
                catch (Exception exc)
                {
                    PolicyManagerWindowsService.GetLog().Trace(exc,
                        $"{nameof(RemoveRecordsForDeletedVaObjects)} | ");
                    // On failure nothing is committed and 0 is returned, the same value as a run
                    // that removed nothing.
                    return 0;
                }
                finally
                {
                    _dbLockerMutexVa.ReleaseMutex();
                }

                PolicyManagerWindowsService.GetLog().Trace($"{nameof(RemoveRecordsForDeletedVaObjects)}<<");
                // Only expired ids are counted, not newly stamped ones. For example, with 5 ids, 2
                // new, 1 expired and 2 still within the period, the result is 1.
                return vaRemoveObjects.Count;
            }
        }

        /// <summary>
        /// Clears the virtual attributes.
        /// </summary>
        /// <param name="objectIds">Object ids.</param>
        /// <param name="attributeNames">Attribute names.</param>
        /// <exception cref="ArgumentNullException">attributeNames</exception>
        public void ClearVirtualAttributes(IEnumerable<string> objectIds, IEnumerable<string> attributeNames)
        {
            // The null check runs before forwarding, so a Subscriber also rejects null names.
            // objectIds is not checked here.
            if (attributeNames == null)
                throw new ArgumentNullException(nameof(attributeNames));

            // if replication mode, redirect to Publisher
            var replSetting = GetReplicationSettings();
            if (replSetting != null && replSetting.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // The call is forwarded under the operation name "ClearVAForObjects", not under
                // this method's own name.
                var res = CPSHost.ExecuteOnPublisher(this,
                    "ClearVAForObjects",
                    new List<AdvPv> { new AdvPv { Name = "ObjectIds", Value = JsonConvert.SerializeObject(objectIds.ToList()) },
                        new AdvPv { Name = "VaNames", Value = JsonConvert.SerializeObject(attributeNames.ToList()) }} );
                if (res != null && res.Count > 0)
                {
                    var mm = res.Find(x => x.Name == "Result");
                    // Success means only that a non-blank Result entry is present; its content is
                    // not read.
                    if (mm != null && !String.IsNullOrWhiteSpace(mm.Value))
                    {
                        return;
                    }
                }
                throw new Exception(nameof(ClearVirtualAttributes));
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace($"{nameof(ClearVirtualAttributes)}>>");

                var attributes = new List<string>();

                // Names are resolved to attribute ids case-insensitively, so "color" matches a
                // definition named "Color". Names with no definition are skipped silently as long
                // as at least one name matches.
                var virtualAttributes = GetVirtualAttributes();
                if (virtualAttributes != null)
                {
                    foreach (var vaRaw in virtualAttributes)
                    {
                        if (attributeNames.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a, vaRaw.Name)))
                            attributes.Add(vaRaw.AttributeId.ToString());
                    }
                }

                // When no name matches, nothing is changed and the exception lists every requested
                // name.
                if (attributes.Count == 0)
                    throw new Exception($"Virtual attribute not found: {string.Join(", ", attributeNames)}");

                try
                {
                    _dbLockerMutexVa.WaitOne();
                    // VaDb does the actual clearing under the mutex. Errors are logged and
                    // rethrown, unlike in the removal method, which returns 0.
                    var db = new VaDb(GetDbFileName(DbType.VaDb), ReleaseCounter);
                    db.ClearAttributeForObjects(objectIds, attributes);
                }
                catch (Exception exc)
                {
                    PolicyManagerWindowsService.GetLog().Trace(exc, $"{nameof(ClearVirtualAttributes)} | ");
                    throw;
                }
                finally
                {
                    _dbLockerMutexVa.ReleaseMutex();
                }

                PolicyManagerWindowsService.GetLog().Trace($"{nameof(ClearVirtualAttributes)}<<");
            }
        }

        /// <summary>
        /// Get Objects which has virtual attributes for one of the systems.
        /// </summary>
        /// <returns>Key - Registry tag, Value - List of object ids.</returns>
        public Dictionary<string, List<string>> GetVAObjectsIds(VaSystemEnum targetSystem)
        {
            // if replication mode, redirect to Publisher
            var replSetting = GetReplicationSettings();
            if (replSetting != null && replSetting.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // The enum is JSON-serialized for the publisher call, while the local query below
                // compares it by name.
                var res = CPSHost.ExecuteOnPublisher(this,
                    nameof(GetVAObjectsIds),
                    new List<AdvPv> { new AdvPv { Name = "targetSystem", Value = JsonConvert.SerializeObject(targetSystem) }, });
                if (res != null && res.Count > 0)
                {
                    var mm = res.Find(x => x.Name == "Result");
                    if (mm != null && !String.IsNullOrWhiteSpace(mm.Value))
                    {
                        return JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(mm.Value);
                    }
                }
                throw new Exception(nameof(GetVAObjectsIds));
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace($"{nameof(GetVAObjectsIds)}>>");

                var objIds = new Dictionary<string, List<string>>();

                using (var connection = new SQLiteConnection(
                           $"Data Source={GetDbFileName(DbType.VaDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand(
                               "SELECT DISTINCT vaObjectId,valTag from vaObjectsDb WHERE valSystem=@parameter0;",
                               connection))
                    {
                        // valSystem is matched against the enum member's name text, so only rows
                        // stored with that exact text are returned.
                        command.Parameters.Add(new SQLiteParameter("@parameter0", targetSystem.ToString()));
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord row in reader)
                            {
                                string id = (string)row["vaObjectId"];
                                // Rows with a NULL tag are grouped under "#". For example, rows
                                // (id1,"A"), (id2,NULL) and (id3,"A") give {"A":[id1,id3],
                                // "#":[id2]}. DISTINCT applies to the id and tag pair, so one id
                                // can appear under several tags.
                                string tag = row["valTag"] == DBNull.Value ? "#" : (string)row["valTag"];

                                if (!objIds.ContainsKey(tag))
                                    objIds[tag] = new List<string>() { id };
                                else
                                    objIds[tag].Add(id);
                            }
                        }
                    }

                    connection.Close();
                }

                PolicyManagerWindowsService.GetLog().Trace($"{nameof(GetVAObjectsIds)}<<");

                return objIds;
            }
        }

        /// <summary>
        /// Get Objects marked to delte (ChSync cleanup).
        /// </summary>
        /// <returns>Objects id set.</returns>
        public HashSet<string> GetVAObjectsMarkedToDeleteIds()
        {
            // if replication mode, redirect to Publisher
            var replSetting = GetReplicationSettings();
            if (replSetting != null && replSetting.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // No arguments are sent, because the publisher returns its whole pending set.
                var res = CPSHost.ExecuteOnPublisher(this,
                    nameof(GetVAObjectsMarkedToDeleteIds),
                    new List<AdvPv> { });
                if (res != null && res.Count > 0)
                {
                    var mm = res.Find(x => x.Name == "Result");
                    if (mm != null && !String.IsNullOrWhiteSpace(mm.Value))
                    {
                        return JsonConvert.DeserializeObject<HashSet<string>>(mm.Value);
                    }
                }
                throw new Exception(nameof(GetVAObjectsMarkedToDeleteIds));
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace($"{nameof(GetVAObjectsMarkedToDeleteIds)}>>");

                // Returns every id in the not-found table, whether or not its period has elapsed.
                // Ids come back as stored, which is lower-case for rows inserted by the removal
                // method.
                var objIds = new HashSet<string>();

                using (var connection = new SQLiteConnection(
                           $"Data Source={GetDbFileName(DbType.VaDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand(
                               "SELECT DISTINCT vaObjectId from vaNotFoundObjectsDb",
                               connection))
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord row in reader)
                            {
                                string id = (string)row["vaObjectId"];
                                objIds.Add(id);
                            }
                        }
                    }

                    connection.Close();
                }

                PolicyManagerWindowsService.GetLog().Trace($"{nameof(GetVAObjectsMarkedToDeleteIds)}<<");

                return objIds;
            }
        }

        /// <summary>
        /// Returns each object's stored attribute values, tagged with the attribute definition's
        /// type and name and keyed by the object id string as stored in vaObjectsDb.
        /// </summary>
        public Dictionary<string, List<VaData>> GetObjectVirtualAttributes(List<Guid> objectsIds)
        {
            // if replication mode, redirect to Publisher
            var replSetting = GetReplicationSettings();
            if (replSetting != null && replSetting.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                var res = CPSHost.ExecuteOnPublisher(this,
                    nameof(GetObjectVirtualAttributes),
                    new List<AdvPv> { new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(objectsIds) }, });
                if (res != null && res.Count > 0)
                {
                    // This reply is read from the entry named by
                    // SharedParametersName.DictionaryListVaData, not from "Result".
                    var mm = res.Find(x => x.Name == Common.Misc.SharedParametersName.DictionaryListVaData);
                    if (mm != null && !String.IsNullOrWhiteSpace(mm.Value))
                    {
                        return JsonConvert.DeserializeObject<Dictionary<string, List<VaData>>>(mm.Value);
                    }
                }
                throw new Exception(nameof(GetObjectVirtualAttributes));
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace($"{nameof(GetVirtualAttributes)}>>");
                // Definitions are loaded once and indexed by AttributeId, so each row resolves its
                // type and name by lookup. If two definitions share an AttributeId, the later one
                // wins.
                var vaList = GetVirtualAttributes();
                var attrs = new Dictionary<Guid, VirtualAttribute>();
                foreach (var va in vaList)
                {
                    attrs[va.AttributeId] = va;
                }

                var result = new Dictionary<string, List<VaData>>();

                // Ids are quoted in the default lower-case Guid format and spliced into the IN
                // list below, as in the removal method.
                var idLst = String.Join(",", objectsIds.ToList().Select(b => $"'{b}'").ToList());

                using (var connection = new SQLiteConnection(
                           $"Data Source={GetDbFileName(DbType.VaDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand(
                               "select vaId,vaObjectId,valInt,valStr,valBlob from 'vaObjectsDb' where vaObjectId IN (@parameter0);",
                               connection))
                    {
                        command.CommandText = command.CommandText.Replace("@parameter0", idLst);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord row in reader)
                            {
                                var objId = (string) row["vaObjectId"];
                                var attrGuid = Guid.Parse((string)row["vaId"]);
                                // Rows whose vaId has no definition are logged as errors and left
                                // out of the result.
                                if (!attrs.ContainsKey(attrGuid))
                                {
                                    PolicyManagerWindowsService.GetLog().Error(
                                        "GetVirtualAttributes>> virtual attribute definitiaon not found: {0}", attrGuid);
                                    continue;
                                }

                                var vaType = attrs[attrGuid].Type;
                                var vaName = attrs[attrGuid].Name;
                                var data = new VaData()
                                {
                                    AttrId = attrGuid,
                                    Type = vaType,
                                    AttrName = vaName
                                };

                                // The value column follows the type. Boolean and MultiSelect read
                                // valInt, Blob reads valBlob, and every other type reads valStr.
                                // The other value properties stay unset, and a NULL column yields
                                // null.
                                if (vaType == VaTypeEnum.Boolean || vaType == VaTypeEnum.MultiSelect)
                                {
                                    data.ValueInt = row["valInt"] == DBNull.Value ? (long?)null : (long)row["valInt"];
                                }
                                else if (vaType == VaTypeEnum.Blob)
                                {
                                    data.ValueBlob = row["valBlob"] == DBNull.Value ? null : (byte[])row["valBlob"];
                                }
                                else
                                {
                                    data.ValueStr = row["valStr"] == DBNull.Value ? null : (string)row["valStr"];
                                }

                                // An object with no stored rows, or with only undefined
                                // attributes, gets no key in the result.
                                if (!result.ContainsKey(objId))
                                    result[objId] = new List<VaData>() { data };
                                else
                                    result[objId].Add(data);
                            }
                        }
                    }

                    connection.Close();
                }

                PolicyManagerWindowsService.GetLog().Trace($"{nameof(GetVirtualAttributes)}<<");
                return result;
            }
        }

    }
}
