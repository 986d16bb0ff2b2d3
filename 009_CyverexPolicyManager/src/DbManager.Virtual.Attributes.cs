/*
 * Manages virtual attribute definitions (the vaAttributesDb table) and per-object virtual
 * attribute values (the vaObjectsDb table) in the SQLite database that GetDbFileName returns for
 * DbType.VaDb. UpdateVirtualAttributes and GetVirtualAttributes first check the replication
 * settings, and on a node whose role is Replication they send the call to the publisher through
 * CPSHost.ExecuteOnPublisher instead of touching the local file. Locally, UpdateVirtualAttributes
 * reads the definitions through GetVirtualAttributes to learn each attribute's type and so which
 * value column to write. Every method here except GetVirtualAttributes holds _dbLockerMutexVa
 * while it writes, and releases it in a finally block. Failures are logged through
 * PolicyManagerWindowsService's log and turned into a false or partial result; the replica path
 * throws instead.
 */
using Cyverex.Api.Core;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.ServiceModel;


namespace Cyverex.PolicyManager
{   
    public partial class DbManager
    {
        /// <summary>
        /// Writes the values in vals for one object, inserting a row per attribute that has none
        /// yet and updating the row that exists, all inside one transaction. It returns false if an
        /// exception is caught, and true otherwise, even when some values were skipped because
        /// their definition was unknown. A tag of null leaves valTag alone on updated rows and
        /// stores NULL on inserted rows.
        /// </summary>
        public bool UpdateVirtualAttributes(string objectId, List<VaData> vals, VaSystemEnum targetSystem, string tag)
        {

            // The role is read on every call, so a node that becomes a replica forwards its writes
            // from the next call on.
            ReplicationSettings repSettings = GetReplicationSettings(false);

            if (null != repSettings && repSettings.ReplicationRole == ReplicationRoleEnum.Replication)
            {
                // The values list and the target system are sent as JSON strings, and the id and
                // tag are sent as they are. The publisher runs the same method under the name
                // "UpdateVirtualAttributes".
                List<AdvPv> ret = CPSHost.ExecuteOnPublisher(this, "UpdateVirtualAttributes", new List<AdvPv>
                     {
                        new AdvPv { Name="id", Value = objectId },
                        new AdvPv { Name="ListVaData", Value = JsonConvert.SerializeObject(vals) },
                        new AdvPv { Name="targetSystem", Value = JsonConvert.SerializeObject(targetSystem) },
                        new AdvPv { Name="Tag", Value = tag },
                     });

                // Only a non-blank "Result" entry counts as an answer, and only the exact text
                // "Success" gives true; any other non-blank text gives false.
                if (ret != null && ret.Count > 0)
                {
                    AdvPv p = ret.Find(x => x.Name == "Result");
                    if (p != null && string.IsNullOrWhiteSpace(p.Value) == false)
                        return p.Value == "Success";
                }

                // A missing, empty or blank reply from the publisher is treated as a failure and
                // thrown, unlike the local path, which returns false.
                throw new Exception("GetObjectVirtualAttributes");
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateVirtualAttributes>>");

            try
            {

                // Definitions are loaded before the mutex is taken, because GetVirtualAttributes
                // opens its own connection. Here the role is not Replication, so this reads the
                // local table.
                var allDefs = GetVirtualAttributes();
                var dictDefs = new Dictionary<Guid, VirtualAttribute>();
                foreach (var x in allDefs)
                {
                    // If two definitions share an AttributeId, the later one read wins.
                    dictDefs[x.AttributeId] = x;
                }

                var setVals = new HashSet<Guid>();
                foreach (var x in vals)
                {
                    setVals.Add(x.AttrId);
                }

                // The mutex serializes writers to the virtual attribute database within this
                // process and across any other holders of the same mutex. It is released in the
                // finally block below.
                _dbLockerMutexVa.WaitOne();

                // new=False opens an existing file and does not create a new one, so the database
                // must already exist.
                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                    GetDbFileName(DbType.VaDb))))
                {

                    conn.Open();

                    // All inserts and updates for this call share this transaction. If an
                    // exception leaves the block before Commit, disposing the transaction rolls
                    // every row back.
                    using (var transaction = conn.BeginTransaction())
                    {

                        // Maps each attribute ID already stored for this object to its row id. It
                        // is filled once before the loop, so rows inserted by this call are not in
                        // it.
                        var existing = new Dictionary<Guid, long>();

                        // This read is not given the transaction, but it runs on the same
                        // connection before any write.
                        using (var command = new SQLiteCommand("SELECT id, vaId FROM 'vaObjectsDb' WHERE vaObjectId=@parameter0;", conn))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", objectId));

                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {

                                foreach (DbDataRecord record in reader)
                                {
                                    // The vaId text must parse as a Guid; a malformed value throws
                                    // and fails the whole call, returning false.
                                    existing[Guid.Parse((string)record["vaId"])] = (long)record["id"];
                                }
                            }
                        }

                        foreach (var x in vals)
                        {

                            // A value whose attribute has no definition is logged and skipped; the
                            // other values are still written and committed.
                            if (false == dictDefs.ContainsKey(x.AttrId))
                            {
                                PolicyManagerWindowsService.GetLog().Error("UpdateVirtualAttributes>> virtual attribute definitiaon not found: {0}", x.AttrId);
                                continue;
                            }

                            // The definition's type, not the incoming value, decides which of
                            // ValueStr, ValueInt or ValueBlob is stored.
                            VaTypeEnum type = dictDefs[x.AttrId].Type;

                            if (existing.ContainsKey(x.AttrId))
                            {
                                // The valTag assignment is added to the UPDATE only when a tag was
                                // passed, so a null tag keeps the stored tag unchanged.
                                string addTagToText = string.Empty;
                                if (tag != null)
                                {
                                    addTagToText = ",valTag=@parameter8";
                                }

                                // Existing object. Update

                                string col = "valStr";
                                // Integer and Boolean share valInt, Blob uses valBlob, and every
                                // other type falls back to valStr.
                                if (type == VaTypeEnum.Integer || type == VaTypeEnum.Boolean)
                                    col = "valInt";
                                else if (type == VaTypeEnum.Blob)
                                    col = "valBlob";

                                // The number picks the placeholder bound to the chosen column. For
                                // an Integer value with a tag the text becomes "UPDATE
                                // 'vaObjectsDb' SET valInt=@parameter2,valTag=@parameter8 WHERE id
                                // = @parameter0;".
                                string mNo = "1";
                                if (type == VaTypeEnum.Integer || type == VaTypeEnum.Boolean)
                                    mNo = "2";
                                else if (type == VaTypeEnum.Blob)
                                    mNo = "3";

                                // Only the column name and placeholder number are formatted into
                                // the SQL; the values themselves are bound as parameters.
                                using (var command = new SQLiteCommand(string.Format("UPDATE 'vaObjectsDb' SET {0}=@parameter{1}{2} WHERE id = @parameter0;",
                                    col,
                                    mNo,
                                    addTagToText), conn))
                                {

                                    // The command must join the open transaction so its write is
                                    // part of the single commit.
                                    command.Transaction = transaction;
                                    // The row id found in the lookup selects the row, so the
                                    // update touches exactly the row read for this object and
                                    // attribute.
                                    command.Parameters.Add(new SQLiteParameter("@parameter0", existing[x.AttrId].ToString()));
                                    // All three value parameters are bound whatever the type, but
                                    // the SQL text refers only to the one chosen above.
                                    command.Parameters.Add(new SQLiteParameter("@parameter1", x.ValueStr));
                                    command.Parameters.Add(x.ValueInt == null ? new SQLiteParameter("@parameter2", System.DBNull.Value) : new SQLiteParameter("@parameter2", x.ValueInt.Value));
                                    command.Parameters.Add(x.ValueBlob == null ? new SQLiteParameter("@parameter3", System.DBNull.Value) : new SQLiteParameter("@parameter3", x.ValueBlob));
                                    if (tag != null)
                                    {
                                         // A tag that is empty or only whitespace clears valTag to
                                         // NULL, while any other text is stored as given.
                                         command.Parameters.Add(string.IsNullOrWhiteSpace(tag) ? new SQLiteParameter("@parameter8", System.DBNull.Value) : new SQLiteParameter("@parameter8", tag));
                                     }

                                    command.ExecuteNonQuery();
                                }

                            }
                            else
                            {
                                // New object. Insert

                                string col = "valStr";
                                if (type == VaTypeEnum.Integer || type == VaTypeEnum.Boolean)
                                    col = "valInt";
                                else if (type == VaTypeEnum.Blob)
                                    col = "valBlob";

                                // Insert placeholders are numbered 3, 4 and 5 because 0 and 1 are
                                // taken by vaId and vaObjectId. A Blob value, for example, makes
                                // the text "...(vaId,vaObjectId,valBlob,valSystem,valTag) VALUES
                                // (@parameter0,
                                // @parameter1,@parameter5,@parameter7,@parameter8);".
                                string mNo = "3";
                                if (type == VaTypeEnum.Integer || type == VaTypeEnum.Boolean)
                                    mNo = "4";
                                else if (type == VaTypeEnum.Blob)
                                    mNo = "5";

                                // New rows also record the target system and the tag. valSystem is
                                // taken from targetSystem, not from the attribute definition.
                                using (var command = new SQLiteCommand(string.Format("INSERT INTO 'vaObjectsDb' (vaId,vaObjectId,{0},valSystem,valTag) VALUES (@parameter0, @parameter1,@parameter{1},@parameter7,@parameter8);", col, mNo), conn))
                                {

                                    command.Transaction = transaction;
                                    command.Parameters.Add(new SQLiteParameter("@parameter0", x.AttrId.ToString()));
                                    command.Parameters.Add(new SQLiteParameter("@parameter1", objectId));
                                    command.Parameters.Add(new SQLiteParameter("@parameter3", x.ValueStr));
                                    command.Parameters.Add(x.ValueInt == null ? new SQLiteParameter("@parameter4", System.DBNull.Value) : new SQLiteParameter("@parameter4", x.ValueInt.Value));
                                    command.Parameters.Add(x.ValueBlob == null ? new SQLiteParameter("@parameter5", System.DBNull.Value) : new SQLiteParameter("@parameter5", x.ValueBlob));
                                    // The system is stored as the enum's name text, not as its
                                    // number.
                                    command.Parameters.Add(new SQLiteParameter("@parameter7", targetSystem.ToString()));
                                    // Unlike the update path, only null maps to NULL here, so an
                                    // empty or whitespace tag is stored as that text.
                                    command.Parameters.Add(tag == null ? new SQLiteParameter("@parameter8", System.DBNull.Value) : new SQLiteParameter("@parameter8", tag));

                                    command.ExecuteNonQuery();

                                }

                            }

                        }


                        // Commit runs after every value has been handled, so either all writes of
                        // this call persist or none do.
                        transaction.Commit();

                    }

                    conn.Close();
                }

            }
            catch (Exception xe)
            {
                // The exception is logged at trace level and the caller only sees false.
                PolicyManagerWindowsService.GetLog().Trace(xe, "UpdateVirtualAttributes | ");
                return false;
            }
            finally
            {
                // Runs on both success and failure so the mutex is never left held after this
                // method returns.
                _dbLockerMutexVa.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateVirtualAttributes<<");
            return true;
        }

        /// <summary>
        /// Returns every row of vaAttributesDb as a VirtualAttribute, or on a replica the list the
        /// publisher returns. Locally it never throws: on any error it logs and returns whatever
        /// rows were read before the failure, which may be an empty list.
        /// </summary>
        public List<VirtualAttribute> GetVirtualAttributes()
        {

            ReplicationSettings repSettings = GetReplicationSettings(false);

            // On a replica the call goes to the publisher with no arguments, and the reply is
            // expected as a JSON list under "ListVirtualAttribute".
            if (null != repSettings && repSettings.ReplicationRole == ReplicationRoleEnum.Replication)
            {
                List<AdvPv> ret = CPSHost.ExecuteOnPublisher(this, "GetVirtualAttributes", new List<AdvPv>
                     {
                     });

                if (ret != null && ret.Count > 0)
                {
                    AdvPv p = ret.Find(x => x.Name == "ListVirtualAttribute");
                    if (p != null && string.IsNullOrWhiteSpace(p.Value) == false)
                        return JsonConvert.DeserializeObject<List<VirtualAttribute>>(p.Value);
                }

                // A reply without a non-blank "ListVirtualAttribute" entry is thrown as a failure
                // rather than returned as an empty list.
                throw new Exception("GetVirtualAttributes");
            }


            PolicyManagerWindowsService.GetLog().Trace("GetVirtualAttributes>>");

            var virtualAttributes = new List<VirtualAttribute>();

            // Reading takes no mutex, so it can run while a writer holds _dbLockerMutexVa.
            try
            {

                using (var conn = new SQLiteConnection(
                    string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.VaDb))))
                {

                    conn.Open();

                    using (var command = new SQLiteCommand("SELECT * from vaAttributesDb", conn))
                    {

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {

                            foreach (DbDataRecord record in reader)
                            {
                                // Type and System are stored as integers, read as long and cast to
                                // the enums. NULL name, description or tag become null, while a
                                // NULL vaId, vaType or vaSystem throws and ends the read.
                                virtualAttributes.Add(new VirtualAttribute()
                                {
                                    AttributeId = Guid.Parse((string)record["vaId"]),
                                    Name = record["vaName"] == DBNull.Value ? null : (string)record["vaName"],
                                    Description = record["vaDescription"] == DBNull.Value ? null : (string)record["vaDescription"],
                                    Type = (VaTypeEnum)(long)record["vaType"],
                                    System = (VaSystemEnum)(long)record["vaSystem"],
                                    Tag = record["vaTag"] == DBNull.Value ? null : (string)record["vaTag"],
                                });
                            }
                        }

                        command.Dispose();
                    }

                    conn.Close();
                }

            }
            catch (Exception xe)
            {
                // Rows added before the error stay in the returned list, so a caller cannot tell a
                // partial read from a complete one.
                PolicyManagerWindowsService.GetLog().Trace(xe, "GetVirtualAttributes | ");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetVirtualAttributes<<");
            return virtualAttributes;
        }

        /// <summary>
        /// Inserts one definition row with its ID, name, description, type, system and a creation
        /// time. The Tag property is not written. It returns false if the insert throws, for
        /// example if the database rejects the row, and true otherwise.
        /// </summary>
        public bool AddVirtualAttribute(VirtualAttribute va)
        {

            PolicyManagerWindowsService.GetLog().Trace("AddVirtualAttribute>>");

            try
            {

                // Taken inside the try, so an error after this point still reaches the finally
                // block that releases it.
                _dbLockerMutexVa.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                    GetDbFileName(DbType.VaDb))))
                {

                    conn.Open();

                    using (var command = new SQLiteCommand("INSERT INTO 'vaAttributesDb' ('vaId', 'vaName','vaDescription','vaType','vaSystem','createdAt') VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5);", conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", va.AttributeId.ToString()));
                        command.Parameters.Add(new SQLiteParameter("@parameter1", va.Name));
                        command.Parameters.Add(new SQLiteParameter("@parameter2", va.Description));
                        // Type and system are stored as their numeric values, matching the long
                        // casts GetVirtualAttributes uses to read them back.
                        command.Parameters.Add(new SQLiteParameter("@parameter3", (long)va.Type));
                        command.Parameters.Add(new SQLiteParameter("@parameter4", (long)va.System));
                        // The creation time is taken in UTC and formatted by DateTimeSQLite before
                        // binding.
                        command.Parameters.Add(new SQLiteParameter("@parameter5", DateTimeSQLite(DateTime.Now.ToUniversalTime())));

                        command.ExecuteNonQuery();
                    }

                    conn.Close();
                }

            }
            catch (Exception xe)
            {
                PolicyManagerWindowsService.GetLog().Trace(xe, "AddVirtualAttribute | ");
                return false;
            }
            finally
            {
                _dbLockerMutexVa.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("AddVirtualAttribute<<");
            return true;
        }

        /// <summary>
        /// Writes the built-in definitions, nine in all (VA0 to VA8), each with its fixed ID from
        /// VirtualAttributesDefs, name, type, system and description. Each insert runs on its own
        /// with no transaction, so if one throws, the earlier rows stay, the later ones are
        /// skipped, and the method returns false.
        /// </summary>
        public bool InsertPredefinedVirtualAttributes()
        {

            PolicyManagerWindowsService.GetLog().Trace("InsertPredefinedVirtualAttributes>>");

            try
            {

                // One connection and one hold of the mutex cover all nine inserts.
                _dbLockerMutexVa.WaitOne();

                using (var conn = new SQLiteConnection(
                    string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.VaDb))))
                {

                    conn.Open();

                    #region VA0

                    // The command text comes from Resource. Only this first insert binds the type
                    // as @parameter3; the ones after it write the type into the text instead.
                    using (var cmd = new SQLiteCommand(Resource.InsertVaSuspendCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaIsSuspendedId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaIsSuspended"));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now.ToUniversalTime())));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter3", (long)VaTypeEnum.Boolean));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.Office));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", "Built-in virtual attribute. Set to True when an Office 365 user is suspended with Daltator Administrator."));
                        cmd.ExecuteNonQuery();
                    }

                    #endregion

                    #region VA1

                    using (var cmd = new SQLiteCommand(Resource.InsertVaSuspendCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaSuspendInformationId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaSuspendInformation"));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now.ToUniversalTime())));
                        // Replace swaps every occurrence of "@parameter3" in the command text for
                        // the type's number, so the type is part of the SQL rather than a bound
                        // parameter.
                        cmd.CommandText = cmd.CommandText.Replace("@parameter3", ((long)VaTypeEnum.String).ToString());
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.Office));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", "Built-in virtual attribute. Stores information to undo suspend operation for a suspended Office 365 user."));
                        cmd.ExecuteNonQuery();
                    }

                    #endregion

                    #region VA2

                    using (var cmd = new SQLiteCommand(Resource.InsertVaSuspendCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaLastFileAccessTimestampId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaLastFileAccessTimestamp"));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now.ToUniversalTime())));
                        cmd.CommandText = cmd.CommandText.Replace("@parameter3", ((long)VaTypeEnum.String).ToString());
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.Office));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", "Built-in virtual attribute. Stores information about last file access time for a Microsoft Team."));
                        cmd.ExecuteNonQuery();
                    }

                    #endregion

                    #region VA3

                    using (var cmd = new SQLiteCommand(Resource.InsertVaSuspendCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaLastPostId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaLastPost"));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now.ToUniversalTime())));
                        cmd.CommandText = cmd.CommandText.Replace("@parameter3", ((long)VaTypeEnum.String).ToString());
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.Office));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", "Built-in virtual attribute. Stores information about last post time for a Microsoft Team."));
                        cmd.ExecuteNonQuery();
                    }

                    #endregion

                    #region VA4
                    // This and the next two groups use other Resource commands but bind the same
                    // parameter numbers. DateTime.UtcNow gives the same instant as
                    // DateTime.Now.ToUniversalTime() used elsewhere.
                    using (var cmd = new SQLiteCommand(Resource.InsertVaPublishedGroupCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaPublishedGroupId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaPublishedGroup"));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.UtcNow)));
                        // The type written here is the literal number 1, not a VaTypeEnum member.
                        cmd.CommandText = cmd.CommandText.Replace("@parameter3", 1.ToString());
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.AD));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", Resource.VaPublishedGroupDescription));
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region VA5
                    // The type written here is the literal number 3, not a VaTypeEnum member.
                    using (var cmd = new SQLiteCommand(Resource.InsertVaRestrictedGroupRuleIdCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaRestrictedGroupRuleId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaRestrictedGroupRuleId"));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.UtcNow)));
                        cmd.CommandText = cmd.CommandText.Replace("@parameter3", 3.ToString());
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.AD));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", Resource.VaRestrictedGroupRuleIdDescription));
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region VA6

                    // These two built-ins reuse the suspend command from VA0, each with its own
                    // ID, name, type and description.
                    using (var cmd = new SQLiteCommand(Resource.InsertVaSuspendCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaTreatAsContainerId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaTreatAsContainer"));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now.ToUniversalTime())));
                        cmd.CommandText = cmd.CommandText.Replace("@parameter3", ((long)VaTypeEnum.Boolean).ToString());
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.Office));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", "Built-in virtual attribute. Set to True for Azure AD Administrative Units marked as containers for their members."));
                        cmd.ExecuteNonQuery();
                    }

                    #endregion

                    #region VA7

                    using (var cmd = new SQLiteCommand(Resource.InsertVaSuspendCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaLicenseProfileId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaLicenseProfile"));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now.ToUniversalTime())));
                        cmd.CommandText = cmd.CommandText.Replace("@parameter3", ((long)VaTypeEnum.String).ToString());
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.Office));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", "Built-in virtual attribute. Stores the ID of the currently assigned license profile."));
                        cmd.ExecuteNonQuery();
                    }

                    #endregion

                    #region VA8
                    // The name passed here ends with a space, and that text is stored as given.
                    using (var cmd = new SQLiteCommand(Resource.InsertVaFamilyGroupCommand, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", VirtualAttributesDefs.csvaFamilyGroupId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", "csvaFamilyGroup "));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now.ToUniversalTime())));
                        cmd.CommandText = cmd.CommandText.Replace("@parameter3", ((long)VaTypeEnum.String).ToString());
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", (long)VaSystemEnum.AD));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", Resource.VaFamilyGroupRuleIdDescription));
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    conn.Close();
                }

            }
            catch (Exception xe)
            {
                PolicyManagerWindowsService.GetLog().Trace(xe, "InsertPredefinedVirtualAttributes | ");
                // A failure in any of the inserts is logged and reported as false, and the rows
                // already inserted are not removed.
                return false;
            }
            finally
            {
                _dbLockerMutexVa.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("InsertPredefinedVirtualAttributes<<");
            return true;
        }

        /// <summary>
        /// Changes only the name and description of the definition whose vaId matches
        /// va.AttributeId; type, system and tag stay as stored. It does not check the replication
        /// role.
        /// </summary>
        public bool UpdateVirtualAttribute(VirtualAttribute va)
        {

            PolicyManagerWindowsService.GetLog().Trace("UpdateVirtualAttribute>>");

            try
            {

                _dbLockerMutexVa.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                    GetDbFileName(DbType.VaDb))))
                {

                    conn.Open();

                    // If no row has that vaId, the UPDATE changes nothing and the method still
                    // returns true.
                    using (var command = new SQLiteCommand("UPDATE 'vaAttributesDb' SET vaName=@parameter1,vaDescription=@parameter2 WHERE vaId=@parameter0;", conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", va.AttributeId.ToString()));
                        command.Parameters.Add(new SQLiteParameter("@parameter1", va.Name));
                        command.Parameters.Add(new SQLiteParameter("@parameter2", va.Description));

                        command.ExecuteNonQuery();
                    }

                    conn.Close();
                }

            }
            catch (Exception xe)
            {
                // A failed update is logged and reported as false; the mutex is still released in
                // the finally block.
                PolicyManagerWindowsService.GetLog().Trace(xe, "UpdateVirtualAttribute | ");
                return false;
            }
            finally
            {
                _dbLockerMutexVa.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateVirtualAttribute<<");
            return true;
        }
    }
}
