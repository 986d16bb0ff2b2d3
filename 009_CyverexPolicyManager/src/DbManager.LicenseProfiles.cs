/*
 * Stores license profiles and administrative units in two tables of the configuration SQLite
 * database, each row keyed by a Guid saved as its 16-byte array. Every method that touches the
 * file opens its own connection while holding _dbLockerMutex and releases it in finally, so these
 * methods never work on the file at the same time. The Create methods make the tables; the Update
 * methods count rows with the id and then insert or update, and the Get methods read rows back,
 * turning JSON text columns into objects. On a replication subscriber, the two license profile
 * getters ask the publisher through CPSHost instead of reading the local file. Local errors are
 * logged and turned into false, null or an empty or partial list instead of being thrown.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Ionic.Zlib;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Security.Principal;

namespace Cyverex.PolicyManager
{
	public partial class DbManager
	{
		/// <summary>
		/// Creates the admin unit table; because of IF NOT EXISTS it can run on every start without
		/// touching existing rows. List columns (settings, customSettings, customSettingsDef) and
		/// the creator and modify records are stored as JSON text.
		/// </summary>
		public void CreateAUDatabase()
		{
			PolicyManagerWindowsService.GetLog().Trace("CreateAUDatabase>>");

			try
			{
				// Taken before the connection opens so that no other method of this class reads or
				// writes the database file during the DDL.
				_dbLockerMutex.WaitOne();

				// new=False opens the existing file instead of asking the provider to create a new
				// one; datetimeformat=CurrentCulture controls how DATETIME columns are written and
				// parsed, so values written by DateTimeSQLite and read back as DateTime must agree
				// with it.
				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					SQLiteCommand command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS adminUnitsDb " +
							"(auId BLOB PRIMARY KEY, parentAuId BLOB, " +
							"name TEXT, description TEXT, settings TEXT, " +
							"customSettings TEXT, customSettingsDef TEXT, tag TEXT, " +
							"creatorInfo TEXT, modifyInfo TEXT, " +
							"LastUpdateTimestamp DATETIME, CreatedTimestamp DATETIME);", connection);
					connection.Open();
					// For a CREATE TABLE statement the returned count is only logged; it is not
					// used to tell whether the table already existed.
					int rowsUpdated = command.ExecuteNonQuery();
					PolicyManagerWindowsService.GetLog().Trace("command result: {0}", rowsUpdated);

					command.Dispose();
					connection.Close();
				}
			}
			catch (Exception exc)
			{
				// A failure is only traced; the method returns normally, so callers cannot tell
				// that the table was not created.
				PolicyManagerWindowsService.GetLog().Trace(exc, "CreateAUDatabase>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}
			
			PolicyManagerWindowsService.GetLog().Trace("CreateAUDatabase<<");
		}

		/// <summary>
		/// Same pattern as CreateAUDatabase for license profiles; the definition column holds the
		/// whole serialized LicenseProfileData, while name, description and tag are copied out into
		/// their own columns.
		/// </summary>
		public void CreateLicenseProfileDatabase()
		{
			PolicyManagerWindowsService.GetLog().Trace("CreateProfileDatabase>>");

			try
			{
				_dbLockerMutex.WaitOne();

				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					SQLiteCommand command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS licenseProfilesDb " +
							"(profileId BLOB PRIMARY KEY, " +
							"name TEXT, description TEXT, definition TEXT, tag TEXT, " +
							"creatorInfo TEXT, modifyInfo TEXT, " +
							"LastUpdateTimestamp DATETIME, CreatedTimestamp DATETIME);", connection);
					connection.Open();
					int rowsUpdated = command.ExecuteNonQuery();
					PolicyManagerWindowsService.GetLog().Trace("command result: {0}", rowsUpdated);

					command.Dispose();
					connection.Close();
				}
			}
			catch (Exception exc)
			{
				PolicyManagerWindowsService.GetLog().Trace(exc, "CreateProfileDatabase>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}

			PolicyManagerWindowsService.GetLog().Trace("CreateProfileDatabase<<");
		}

		/// <summary>
		/// Removes the profile whose key equals the Guid's byte array; deleting an id that is not
		/// present affects 0 rows and still returns true, so true only means no exception was
		/// thrown.
		/// </summary>
		public bool DeleteLicenseProfile(Guid profileId)
		{
			PolicyManagerWindowsService.GetLog().Trace("DeleteLicenseProfile>>");
			bool result = true;

			try
			{
				_dbLockerMutex.WaitOne();

				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					connection.Open();
					using (SQLiteCommand command = new SQLiteCommand("DELETE FROM 'licenseProfilesDb' WHERE profileId = @parameter0;", connection))
					{
						// The key must be bound as the same ToByteArray form used on insert, or
						// the BLOB comparison never matches.
						command.Parameters.Add(new SQLiteParameter("@parameter0", profileId.ToByteArray()));
						long rowsCount = command.ExecuteNonQuery();
						PolicyManagerWindowsService.GetLog().Trace("Delete: {0}", rowsCount);
					}
					connection.Close();
				}
			}
			catch (Exception exc)
			{
				result = false;
				PolicyManagerWindowsService.GetLog().Trace(exc, "DeleteLicenseProfile>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}
		
			PolicyManagerWindowsService.GetLog().Trace("DeleteLicenseProfile<<");
			return result;
		}

		/// <summary>
		/// Inserts the profile when its Id is not yet stored, otherwise updates it, and returns
		/// false only when an exception is caught. Missing CreatorInfo or ModifyInfo are filled in
		/// on the passed object itself, so the caller sees them afterwards.
		/// </summary>
		public bool UpdateLicenseProfile(LicenseProfileData profileData)
		{
			string who = string.Empty;
			// The current Windows identity is looked up only when one of the two records needs a
			// default; who stays empty if no identity or SID is available.
			if (profileData.CreatorInfo == null || profileData.ModifyInfo == null)
			{
				WindowsIdentity sid = System.Security.Principal.WindowsIdentity.GetCurrent();
				if (sid != null && sid.User != null)
				{
					who = sid.User.ToString();
				}
			}
			if (profileData.CreatorInfo == null)
			{
				profileData.CreatorInfo = new CreatorInfo()
				{
					Type = CreatorIdentityTypeEnum.Tag,
					DisplayName = Resource.Cyverex_Service_CreateBy,
				};

				// The SID string of the process identity becomes the tag of the default record,
				// for example the account the service runs under.
				profileData.CreatorInfo.Tag = who;
			}

			if (profileData.ModifyInfo == null)
			{
				profileData.ModifyInfo = new CreatorInfo()
				{
					Type = CreatorIdentityTypeEnum.Tag,
					DisplayName = Resource.Cyverex_Service_CreateBy,
				};

				profileData.ModifyInfo.Tag = who;
			}

			// Defaults are set before serializing, so the JSON written to definition always
			// carries non-null CreatorInfo and ModifyInfo.
			PolicyManagerWindowsService.GetLog().Trace("UpdateLicenseProfile>>");
			bool result = true;

			try
			{
				// The existence check and the following INSERT or UPDATE run under the same lock,
				// so no other method of this class can add the same id between them.
				_dbLockerMutex.WaitOne();
				
				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					connection.Open();

					//Проверка, есть ли такой профиль в БД
					long rowsCount = 0;
					using (SQLiteCommand command = new SQLiteCommand("SELECT COUNT(*) FROM 'licenseProfilesDb' where profileId = @parameter0;", connection))
					{
						command.Parameters.Add(new SQLiteParameter("@parameter0", profileData.Id.ToByteArray()));
						// COUNT(*) comes back from SQLite as a 64-bit integer, hence the cast to
						// long; with profileId as PRIMARY KEY the result is 0 or 1.
						rowsCount = (long)command.ExecuteScalar();
					}

					// Example: a new Id gives a count of 0 and is inserted with both timestamps
					// set to now; a later call with the same Id gives 1 and takes the UPDATE
					// branch, which keeps CreatedTimestamp and creatorInfo and only moves
					// LastUpdateTimestamp and writes modifyInfo.
					if (rowsCount == 0)
					{
						//Профиль в БД отсуствует, добавляем
						using (SQLiteCommand command = new SQLiteCommand("INSERT INTO 'licenseProfilesDb'" +
							" ('profileId','name','description','definition','tag',"+ 
							"'LastUpdateTimestamp','CreatedTimestamp','creatorInfo') VALUES (@parameter0,@parameter1,@parameter2,@parameter3,@parameter4,@parameter5,@parameter6,@parameter7);", 
							connection))
						{
							command.Parameters.Add(new SQLiteParameter("@parameter0", profileData.Id.ToByteArray()));
							command.Parameters.Add(new SQLiteParameter("@parameter1", profileData.Name));
							command.Parameters.Add(new SQLiteParameter("@parameter2", profileData.Description));
							// The full object is serialized, not just its definition part;
							// GetLicenseProfile and GetLicenseProfiles rebuild the profile from
							// this text alone, apart from the two timestamps.
							command.Parameters.Add(new SQLiteParameter("@parameter3", Newtonsoft.Json.JsonConvert.SerializeObject(profileData)));
							command.Parameters.Add(new SQLiteParameter("@parameter4", profileData.Tag));
							command.Parameters.Add(new SQLiteParameter("@parameter5", DateTimeSQLite(DateTime.Now)));
							command.Parameters.Add(new SQLiteParameter("@parameter6", DateTimeSQLite(DateTime.Now)));
							// creatorInfo is written only here on insert; modifyInfo stays NULL
							// until the first update.
							command.Parameters.Add(new SQLiteParameter("@parameter7", Newtonsoft.Json.JsonConvert.SerializeObject(profileData.CreatorInfo)));

							rowsCount = command.ExecuteNonQuery();
							PolicyManagerWindowsService.GetLog().Trace("Insert: {0}", rowsCount);
						}
					}
					else
					{
						//Профиль в БД есть, обновляем
						using (SQLiteCommand command = new SQLiteCommand("UPDATE 'licenseProfilesDb' SET name=@parameter1,description=@parameter2,definition=@parameter3,tag=@parameter4,"+
							"LastUpdateTimestamp=@parameter5,modifyInfo=@parameter6 WHERE profileId=@parameter0;", 
							connection))
						{
							command.Parameters.Add(new SQLiteParameter("@parameter0", profileData.Id.ToByteArray()));
							command.Parameters.Add(new SQLiteParameter("@parameter1", profileData.Name));
							command.Parameters.Add(new SQLiteParameter("@parameter2", profileData.Description));
							command.Parameters.Add(new SQLiteParameter("@parameter3", Newtonsoft.Json.JsonConvert.SerializeObject(profileData)));
							command.Parameters.Add(new SQLiteParameter("@parameter4", profileData.Tag));
							command.Parameters.Add(new SQLiteParameter("@parameter5", DateTimeSQLite(DateTime.Now)));
							// Only the ModifyInfo column is written on update; the creatorInfo
							// column keeps the value from the insert even though the JSON in
							// definition carries the passed CreatorInfo.
							command.Parameters.Add(new SQLiteParameter("@parameter6", Newtonsoft.Json.JsonConvert.SerializeObject(profileData.ModifyInfo)));

							rowsCount = command.ExecuteNonQuery();
							PolicyManagerWindowsService.GetLog().Trace("Update: {0}", rowsCount);
						}
					}

					connection.Close();
				}
			}
			catch (Exception exc)
			{
				result = false;
				PolicyManagerWindowsService.GetLog().Trace(exc, "UpdateLicenseProfile>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}
			
			PolicyManagerWindowsService.GetLog().Trace("UpdateLicenseProfile<<");

			return result;
		}

		/// <summary>
		/// Returns every stored profile. On a subscriber it returns the publisher's list or throws
		/// when no usable Result comes back; locally it returns whatever rows were read before any
		/// error, which can be an empty or partial list.
		/// </summary>
		public List<LicenseProfileData> GetLicenseProfiles()
		{
			ReplicationSettings replSettings = GetReplicationSettings(false);
			if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
			{
				// The call is named by its method string and takes no arguments; the reply is a
				// list of name/value pairs in which the Result entry holds the JSON list.
				List<AdvPv> advPvs = CPSHost.ExecuteOnPublisher(this, "GetLicenseProfiles", new List<AdvPv>());
				if (advPvs != null && advPvs.Count > 0)
				{
					AdvPv item = advPvs.Find(x => x.Name == "Result");
					if (item != null && !string.IsNullOrWhiteSpace(item.Value))
					{
						return JsonConvert.DeserializeObject<List<LicenseProfileData>>(item.Value);
					}
				}

				// Reached when the publisher reply is null, empty, or has no non-blank Result;
				// unlike the local path this throws to the caller.
				throw new Exception("GetLicenseProfiles");
			}

			List<LicenseProfileData> result = new List<LicenseProfileData>();
			PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfiles>>");

			try
			{
				_dbLockerMutex.WaitOne();

				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					connection.Open();

					using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM 'licenseProfilesDb';", connection))
					{
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							// Rows come back in whatever order SQLite returns them; no ORDER BY is
							// applied.
							foreach (DbDataRecord record in reader)
							{
								LicenseProfileData profileData = Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseProfileData>((string)record["definition"]);
								// The timestamps come from the table columns and replace any
								// values carried in the stored JSON; a NULL timestamp makes the
								// cast throw, which ends the loop and leaves the rows already
								// added in the list.
								profileData.WhenUpdated = (DateTime)record["LastUpdateTimestamp"];
								profileData.WhenCreated = (DateTime)record["CreatedTimestamp"];
								result.Add(profileData);
							}
						}
					}

					connection.Close();
				}
			}
			catch (Exception exc)
			{
				PolicyManagerWindowsService.GetLog().Trace(exc, "GetLicenseProfiles>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}
		
			PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfiles<<: {0}", result.Count);
			return result;
		}

		/// <summary>
		/// Returns one profile by id, or null when no row matches or an error is caught locally; on
		/// a subscriber it asks the publisher and throws if no usable result comes back.
		/// </summary>
		public LicenseProfileData GetLicenseProfile(Guid profileId)
		{
			ReplicationSettings replSettings = GetReplicationSettings(false);
			if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
			{
				List<AdvPv> advPvs = CPSHost.ExecuteOnPublisher(this, "GetLicenseProfile", new List<AdvPv>
				{
					new AdvPv
					{
						// The Guid is sent as its JSON string, so the publisher side must
						// deserialize the id argument as a Guid.
						Name = "id",
						Value = JsonConvert.SerializeObject(profileId)
					}
				});
				if (advPvs != null && advPvs.Count > 0)
				{
					AdvPv item = advPvs.Find(x => x.Name == "Result");
					if (item != null && !string.IsNullOrWhiteSpace(item.Value))
					{
						return JsonConvert.DeserializeObject<LicenseProfileData>(item.Value);
					}
				}

				throw new Exception("GetLicenseProfile");
			}

			LicenseProfileData profileData = null;
			PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfile>>");

			try
			{
				_dbLockerMutex.WaitOne();

				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					connection.Open();

					using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM 'licenseProfilesDb' WHERE profileId = @parameter0;", connection))
					{
						command.Parameters.Add(new SQLiteParameter("@parameter0", profileId.ToByteArray()));
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							// profileId is the primary key, so at most one row is read; with no
							// row profileData stays null.
							foreach (DbDataRecord record in reader)
							{
								profileData = Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseProfileData>((string)record["definition"]);
								profileData.WhenUpdated = (DateTime)record["LastUpdateTimestamp"];
								profileData.WhenCreated = (DateTime)record["CreatedTimestamp"];
							}
						}
					}

					connection.Close();
				}
			}
			catch (Exception exc)
			{
				PolicyManagerWindowsService.GetLog().Trace(exc, "GetLicenseProfile>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}
		
			PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfile<<");
			return profileData;
		}

		/// <summary>
		/// Deletes one admin unit by id, then calls ClearAUCache after the lock is released,
		/// whether or not the delete succeeded.
		/// </summary>
		public bool DeleteAdminUnit(Guid adminUnitId)
		{
			PolicyManagerWindowsService.GetLog().Trace("DeleteAdminUnit>>");
			bool result = true;

			try
			{
				_dbLockerMutex.WaitOne();

				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					connection.Open();
					using (SQLiteCommand command = new SQLiteCommand("DELETE FROM 'adminUnitsDb' WHERE auId = @parameter0;", connection))
					{
						// As with profiles, the id is matched by its ToByteArray form; a missing
						// id affects 0 rows and still returns true.
						command.Parameters.Add(new SQLiteParameter("@parameter0", adminUnitId.ToByteArray()));
						long rowsCount = command.ExecuteNonQuery();
						PolicyManagerWindowsService.GetLog().Trace("Delete: {0}", rowsCount);
					}
					connection.Close();
				}
			}
			catch (Exception exc)
			{
				result = false;
				PolicyManagerWindowsService.GetLog().Trace(exc, "DeleteAdminUnit>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}
		
			// Called outside the try and after the mutex is released, so it runs on both success
			// and failure.
			ClearAUCache();
			PolicyManagerWindowsService.GetLog().Trace("DeleteAdminUnit<<");
			return result;
		}

		/// <summary>
		/// Inserts or updates an admin unit in the same way as UpdateLicenseProfile, but stores its
		/// three setting lists as separate JSON columns instead of one serialized object.
		/// CreatorInfo and ModifyInfo defaults are set on the passed query object.
		/// </summary>
		public bool UpdateAdminUnit(AdminUnitWebQuery auWebQuery)
		{
			string who = string.Empty;
			if(auWebQuery.CreatorInfo == null || auWebQuery.ModifyInfo == null)
			{
				// The process identity is looked up only if one of the two records is missing; who
				// stays empty when no SID is available.
				WindowsIdentity sid = System.Security.Principal.WindowsIdentity.GetCurrent();
				if (sid != null && sid.User != null)
				{
					who = sid.User.ToString();
				}
			}
			if (auWebQuery.CreatorInfo == null)
			{
				auWebQuery.CreatorInfo = new CreatorInfo()
				{
					Type = CreatorIdentityTypeEnum.Tag,
					DisplayName = Resource.Cyverex_Service_CreateBy, //Адм. единица создана
				};

				auWebQuery.CreatorInfo.Tag = who;
			}

			if (auWebQuery.ModifyInfo == null)
			{
				auWebQuery.ModifyInfo = new CreatorInfo()
				{
					Type = CreatorIdentityTypeEnum.Tag,
					DisplayName = Resource.Cyverex_Service_CreateBy, //Адм. единица создана
				};

				auWebQuery.ModifyInfo.Tag = who;
			}

			PolicyManagerWindowsService.GetLog().Trace("UpdateAdminUnit>>");
			bool result = true;

			try
			{
				_dbLockerMutex.WaitOne();
				
				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					connection.Open();

					//Проверка, есть ли такая ад. единица в БД
					long rowsCount = 0;
					// Counting and then writing under one lock decides insert versus update; auId
					// is the primary key, so the count is 0 or 1.
					using (SQLiteCommand command = new SQLiteCommand("SELECT COUNT(*) FROM 'adminUnitsDb' where auId = @parameter0;", connection))
					{
						command.Parameters.Add(new SQLiteParameter("@parameter0", auWebQuery.AdminUnitId.ToByteArray()));
						rowsCount = (long)command.ExecuteScalar();
					}

					if (rowsCount == 0)
					{
						//Ад. единица в БД отсуствует, добавляем
						using (SQLiteCommand command = new SQLiteCommand("INSERT INTO 'adminUnitsDb'" +
							" ('auId','name','description','settings','customSettings',"+
							"'customSettingsDef','tag',"+
							"'LastUpdateTimestamp','CreatedTimestamp','creatorInfo') VALUES (@parameter0,@parameter1,@parameter2,@parameter3,@parameter4,@parameter5,@parameter6,@parameter7,@parameter8,@parameter9);", 
							connection))
						{
							command.Parameters.Add(new SQLiteParameter("@parameter0", auWebQuery.AdminUnitId.ToByteArray()));
							command.Parameters.Add(new SQLiteParameter("@parameter1", auWebQuery.Name));
							command.Parameters.Add(new SQLiteParameter("@parameter2", auWebQuery.Description));
							// Each list is serialized separately; a null list is written as the
							// JSON text null, which GetWebQueryAdminUnits reads back as a null
							// list.
							command.Parameters.Add(new SQLiteParameter("@parameter3", Newtonsoft.Json.JsonConvert.SerializeObject(auWebQuery.SettingsVals)));
							command.Parameters.Add(new SQLiteParameter("@parameter4", Newtonsoft.Json.JsonConvert.SerializeObject(auWebQuery.CustomSettingsVals)));
							command.Parameters.Add(new SQLiteParameter("@parameter5", Newtonsoft.Json.JsonConvert.SerializeObject(auWebQuery.CustomSettingsDef)));
							command.Parameters.Add(new SQLiteParameter("@parameter6", auWebQuery.Tag));
							command.Parameters.Add(new SQLiteParameter("@parameter7", DateTimeSQLite(DateTime.Now)));
							command.Parameters.Add(new SQLiteParameter("@parameter8", DateTimeSQLite(DateTime.Now)));
							// parentAuId is not part of this insert, so new rows get NULL there.
							command.Parameters.Add(new SQLiteParameter("@parameter9", Newtonsoft.Json.JsonConvert.SerializeObject(auWebQuery.CreatorInfo)));

							rowsCount = command.ExecuteNonQuery();
							PolicyManagerWindowsService.GetLog().Trace("Insert: {0}", rowsCount);
						}
					}
					else
					{
						//Ад. единица в БД есть, обновляем
						using (SQLiteCommand command = new SQLiteCommand("UPDATE 'adminUnitsDb' SET name=@parameter1,description=@parameter2,"+
							"settings=@parameter3,customSettings=@parameter4,customSettingsDef=@parameter5,"+
							"tag=@parameter6,LastUpdateTimestamp=@parameter7,modifyInfo=@parameter8 WHERE auId=@parameter0;", 
							connection))
						{
							command.Parameters.Add(new SQLiteParameter("@parameter0", auWebQuery.AdminUnitId.ToByteArray()));
							command.Parameters.Add(new SQLiteParameter("@parameter1", auWebQuery.Name));
							command.Parameters.Add(new SQLiteParameter("@parameter2", auWebQuery.Description));
							command.Parameters.Add(new SQLiteParameter("@parameter3", Newtonsoft.Json.JsonConvert.SerializeObject(auWebQuery.SettingsVals)));
							command.Parameters.Add(new SQLiteParameter("@parameter4", Newtonsoft.Json.JsonConvert.SerializeObject(auWebQuery.CustomSettingsVals)));
							command.Parameters.Add(new SQLiteParameter("@parameter5", Newtonsoft.Json.JsonConvert.SerializeObject(auWebQuery.CustomSettingsDef)));
							command.Parameters.Add(new SQLiteParameter("@parameter6", auWebQuery.Tag));
							command.Parameters.Add(new SQLiteParameter("@parameter7", DateTimeSQLite(DateTime.Now)));
							command.Parameters.Add(new SQLiteParameter("@parameter8", Newtonsoft.Json.JsonConvert.SerializeObject(auWebQuery.ModifyInfo)));

							rowsCount = command.ExecuteNonQuery();
							PolicyManagerWindowsService.GetLog().Trace("Update: {0}", rowsCount);
						}
					}

					connection.Close();
				}
			}
			catch (Exception exc)
			{
				result = false;
				PolicyManagerWindowsService.GetLog().Trace(exc, "UpdateAdminUnit>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}
			
			// The cache is cleared after every call, including one that failed and returned false.
			ClearAUCache();
			PolicyManagerWindowsService.GetLog().Trace("UpdateAdminUnit<<");
			return result;
		}

		/// <summary>
		/// Reads every admin unit row into AdminUnitWebQuery objects; on an error it returns the
		/// rows read so far. This method has no subscriber branch and always reads the local file.
		/// </summary>
		public List<AdminUnitWebQuery> GetWebQueryAdminUnits()
		{
			List<AdminUnitWebQuery> result = new List<AdminUnitWebQuery>();
			PolicyManagerWindowsService.GetLog().Trace("GetWebQueryAdminUnits>>");

			try
			{
				_dbLockerMutex.WaitOne();

				using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
				{
					connection.Open();

					using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM 'adminUnitsDb';", connection))
					{
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							foreach (DbDataRecord record in reader)
							{
								// NULL text columns become empty strings and NULL JSON columns
								// become null objects, so name, description and tag are never
								// null; the two timestamps have no NULL check and a NULL there
								// throws, ending the read.
								result.Add(new AdminUnitWebQuery()
								{
									AdminUnitId = new Guid((byte[])record["auId"]),
									Name = record["name"] == DBNull.Value ? string.Empty : (string)record["name"],
									Description = record["description"] == DBNull.Value ? string.Empty : (string)record["description"],
									SettingsVals = record["settings"] == DBNull.Value ? null : JsonConvert.DeserializeObject<List<ExtSetVal>>((string)record["settings"]),
									CustomSettingsVals = record["customSettings"] == DBNull.Value ? null : JsonConvert.DeserializeObject<List<ExtSetVal>>((string)record["customSettings"]),
									CustomSettingsDef = record["customSettingsDef"] == DBNull.Value ? null : JsonConvert.DeserializeObject<List<PoShSetting>>((string)record["customSettingsDef"]),
									CreatorInfo = record["creatorInfo"] == DBNull.Value ? null : JsonConvert.DeserializeObject<CreatorInfo>((string)record["creatorInfo"]),
									ModifyInfo = record["modifyInfo"] == DBNull.Value ? null : JsonConvert.DeserializeObject<CreatorInfo>((string)record["modifyInfo"]),
									Tag = record["tag"] == DBNull.Value ? string.Empty : (string)record["tag"],
									WhenUpdated = (DateTime)record["LastUpdateTimestamp"],
									WhenCreated = (DateTime)record["CreatedTimestamp"],
								});
							}
						}
					}

					connection.Close();
				}
			}
			catch (Exception exc)
			{
				PolicyManagerWindowsService.GetLog().Trace(exc, "GetWebQueryAdminUnits>>");
			}
			finally
			{
				_dbLockerMutex.ReleaseMutex();
			}
		
			PolicyManagerWindowsService.GetLog().Trace("GetWebQueryAdminUnits<<: {0}", result.Count);
			return result;
		}
	}
}
