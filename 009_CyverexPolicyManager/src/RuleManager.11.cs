/*
 * Emails support logs through a PowerShell session, forwards extension content calls to
 * _modulesLoader, and reports and installs licenses for the rule manager. SendDebugLog drives the
 * shared AD helper PowerShell object under a lock on the instance, passes its values as session
 * variables, and turns the first error record into a FaultException. GetLicensesInfo walks
 * _licensesStatus under SyncObj and matches each key to a loaded module, and it reports an invalid
 * extension license as valid when a valid enterprise or Essentials license covers it. SetupLicense
 * validates license XML against a major version, saves it, and then refreshes license state,
 * cmdlet info, sessions, the execution queue and registration data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using System.Security.Principal;
using System.ServiceModel;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using System.Xml.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Security;
using Newtonsoft.Json;
using Cyverex.Plugins.Common;

namespace Cyverex.PolicyManager {
	internal partial class RuleManager : IDisposable {
		/// <summary>
		/// Returns true on success. Any failure, including a PowerShell error record, is logged and
		/// rethrown as a FaultException that carries only the message, so callers never receive
		/// false.
		/// </summary>
		public bool SendDebugLog(SendDebugLogData sendData) {
			PolicyManagerWindowsService.GetLog().Trace("SendDebugLog>>");
			// Locks on the instance rather than on SyncObj, which serializes use of the shared
			// PowerShell object only among callers that take the same lock.
			lock (this) {
				try {
					var ps = GetADHelperSession().GetPowerShell();
					// Clears commands and errors left by earlier use of the shared object, so the
					// error check after Invoke sees only errors from this send.
					ps.Commands.Clear();
					if (ps.Streams.Error != null)
						ps.Streams.Error.Clear();

					// A blank or whitespace ticket id adds no suffix, while ticket "123" gives "
					// for ticket 123". The UTC timestamp makes each subject distinct per send.
					var ticketIdStr = string.IsNullOrWhiteSpace(sendData.TicketId) ? string.Empty : $" for ticket {sendData.TicketId}";
					string subject = $"Daltator Administrator support logs{ticketIdStr} at {DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")}";
					string comment = sendData.Comment;
					// Newlines become <br> because the body is sent as HTML. A null comment is
					// appended to the body as nothing.
					if (!string.IsNullOrEmpty(comment))
						comment = comment.Replace("\n", "<br>");

					var ticketIdHtml = string.IsNullOrWhiteSpace(sendData.TicketId) ? string.Empty : $" for request ({sendData.TicketId})";
					string body = $"<b>Daltator Administrator support logs{ticketIdHtml}.</b><br><br>" + comment;
					// The values go in as session variables rather than being spliced into the
					// script text, so quotes in a recipient, subject or body cannot change the
					// script.
					ps.Runspace.SessionStateProxy.PSVariable.Set("SendLogTo", sendData.SendTo);
					ps.Runspace.SessionStateProxy.PSVariable.Set("SendLogAttach", sendData.LogFile);
					ps.Runspace.SessionStateProxy.PSVariable.Set("SendLogSubject", subject);
					ps.Runspace.SessionStateProxy.PSVariable.Set("SendLogBody", body);
					ps.Commands.AddScript("Cyverex-SendMailMessage -To $SendLogTo -Subject $SendLogSubject -Body $SendLogBody -BodyAsHtml $True -Attachments $SendLogAttach");
					// Non-terminating errors do not throw from Invoke; they collect in
					// Streams.Error, which is checked below.
					ps.Invoke();
					ps.Commands.Clear();

					var errors = ps.Streams.Error;
					// Only the first error's text is reported, and the stream is cleared before
					// the throw so the next call starts clean.
					if (errors != null && errors.Count > 0) {
						var error = errors[0].ToString();
						if (ps.Streams.Error != null)
							ps.Streams.Error.Clear();

						throw new Exception(error);
					}
				} catch (Exception ex) {
					PolicyManagerWindowsService.GetLog().Trace(ex, "SendDebugLog");
					throw new FaultException(ex.Message);
				}
			}
			// Reached only on success, since the catch block always throws.
			PolicyManagerWindowsService.GetLog().Trace("SendDebugLog<<");
			return true;
		}

		public List<ExtensionContentData> GetExtensionsData() {
			return _modulesLoader.GetExtensionsData();
		}

		/// <summary>
		/// Runs RefreshExtensions under SyncObj, the lock GetLicensesInfo also takes around its
		/// loop. Failures are logged and swallowed, so the caller gets no signal of them.
		/// </summary>
		public void EnforceReloadExtensions() {
			// Use SyncObj
			lock (SyncObj) {
				try {
					RefreshExtensions();
				} catch (Exception ex) {
					PolicyManagerWindowsService.GetLog().Trace(ex, "EnforceReloadExtensions");
				}
			}
			return;
		}

		/// <summary>
		/// Returns an empty list when no modules are loaded. Otherwise it adds one entry per
		/// special key and per key that matches a loaded module, with or without a "-DG" suffix;
		/// keys with no module or with null LicenseDatas are skipped.
		/// </summary>
		public List<LicenseExtensionInfo> GetLicensesInfo() {
			// As extension always available to return NoLicense for extensions with no license	
			var result = new List<LicenseExtensionInfo>();
			var extensions = GetModules();
			if (extensions == null || extensions.Count == 0)
				return result;

			// An Essentials license sets the mode first, and a valid enterprise license then
			// overrides it, preferring the suite key over the plain enterprise key. With neither
			// license the mode stays empty; the mode becomes LicenseType for covered extensions.
			var hasValidEnterpriseLicense = HasValidEnterpriseLicense();
			var hasValidEssentialLicense = HasValidEssentialsLicense();
			LicenseStatus manageAndProtectLicense = null;
			string manageAndProtectLicenseMode = string.Empty;
			string manageAndProtectLicenseMessage = string.Empty;
			string manageAndProtectLicenseExpiration = string.Empty;
			if (hasValidEssentialLicense) {
				manageAndProtectLicense = _licensesStatus["Daltator Administrator | On-Prem Essentials"];
				manageAndProtectLicenseMode = "Essentials";
				manageAndProtectLicenseMessage = manageAndProtectLicense.LicenseMessage;
				manageAndProtectLicenseExpiration = manageAndProtectLicense.LicenseDatas.Expiration;
			}
			if (hasValidEnterpriseLicense) {
				if (HasValidLicense("Daltator | Manage Protect Suite")) {
					manageAndProtectLicense = _licensesStatus["Daltator | Manage Protect Suite"];
					manageAndProtectLicenseMode = "Enterprise";
				} else {
					manageAndProtectLicense = _licensesStatus["Cyverex Software | Administrator | Enterprise"];
					manageAndProtectLicenseMode = "Enterprise";
				}
				manageAndProtectLicenseMessage = manageAndProtectLicense.LicenseMessage;
				manageAndProtectLicenseExpiration = manageAndProtectLicense.LicenseDatas.Expiration;
			}

			lock (SyncObj) {
				foreach (var pair in _licensesStatus) {
					var extID = pair.Key;
					// Special keys are reported from their own status with a display name mapped
					// from the key. Any special key other than the three named here gets the
					// data-access name.
					if (SpecialLicenses.Contains(extID)) {
						if (pair.Value != null && pair.Value.LicenseDatas != null) {
							// True only when the license is invalid and its expiration equals the
							// fixed literal exactly. Such entries show Resource.NoLicense with
							// empty details and expiration.
							var extNoLiceces = !(pair.Value.Valid) && string.Compare(pair.Value.LicenseDatas.Expiration, "1600-01-01", StringComparison.Ordinal) == 0;
							var extensionName = string.Compare(extID, "Cyverex Software | Administrator | Enterprise", StringComparison.OrdinalIgnoreCase) == 0 ? "Daltator Administrator Enterprise" : "Daltator Administrator Data Access";
							if (string.Compare(extID, "Daltator | Manage Protect Suite", StringComparison.OrdinalIgnoreCase) == 0) {
								extensionName = "Daltator Management and Protection Suite";
							}
							if (string.Compare(extID, "Daltator Administrator | On-Prem Essentials", StringComparison.OrdinalIgnoreCase) == 0) {
								extensionName = "Daltator Administrator Essentials";
							}
							result.Add(new LicenseExtensionInfo {
								Valid = pair.Value.Valid,
								ExtName = extensionName,
								LicenseType = extNoLiceces ? Resource.NoLicense : pair.Value.LicenseDatas.LicType.ToString(),
								Details = extNoLiceces ? string.Empty : pair.Value.LicenseMessage,
								Expired = !extNoLiceces ? pair.Value.LicenseDatas.Expiration ?? string.Empty : string.Empty,
								FreeWareMode = pair.Value.FreeWareMode,
								ExtId = extID,
								IssuedTo = pair.Value.LicenseDatas.IssuedTo,
								IssuedOn = pair.Value.LicenseDatas.IssuedOn,
								LicenseParameters = pair.Value?.LicenseDatas?.Params?.Select(p => new PpObjVals { Pn = p.Key, Pv = p.Value }).ToList(),
								UsersCount = pair.Value.LicenseDatas.UsersCount,
								NonHybridUsersCount = pair.Value.LicenseDatas.NonHybridUsersCount,
								Key = pair.Value?.LicenseDatas?.Key,
								TrialKey = pair.Value?.LicenseDatas?.TrialHash,
							});
						}
						continue;
					}
					var isExtensionNotIncludedIntoEnterpriseLicensePlan = LicensePlanNames.ExtensionsNotIncludedIntoEnterpriseLicensePlan.Contains(extID);
					// Strips the three-character suffix to find the base module, so "PM.Ext.AD-DG"
					// looks up "PM.Ext.AD", and the display name gains " - Dynamic Groups".
					if (extID.EndsWith("-DG")) {
						var strfixed = extID.Substring(0, extID.Length - 3);
						var extension = extensions.Find(m => string.Compare(m.Id, strfixed, StringComparison.OrdinalIgnoreCase) == 0);
						if (extension != null && pair.Value != null && pair.Value.LicenseDatas != null) {
							// Unlike special keys, the NoLicense display here also requires the
							// module's NoTrial flag.
							var extNoLiceces = extension.NoTrial && !(pair.Value.Valid) && string.Compare(pair.Value.LicenseDatas.Expiration, "1600-01-01", StringComparison.Ordinal) == 0;
							var extensionName = $"{extension.Name} - Dynamic Groups";
							// An invalid license is reported as valid, using the suite mode, when
							// enterprise covers it (not in the excluded list) or, under
							// Essentials, only for the AD dynamic-groups key. The continue skips
							// the regular entry, so each key yields one record.
							if (!pair.Value.Valid) {
								if ((
										hasValidEnterpriseLicense && !isExtensionNotIncludedIntoEnterpriseLicensePlan
									) ||
									(hasValidEssentialLicense && pair.Key == "PM.Ext.AD-DG")
								) {
									result.Add(new LicenseExtensionInfo {
										Valid = true,
										ExtName = extensionName,
										LicenseType = manageAndProtectLicenseMode,
										Details = string.Empty,
										Expired = string.Empty,
										FreeWareMode = false,
										ExtId = extID,
										IssuedTo = pair.Value.LicenseDatas.IssuedTo,
										IssuedOn = pair.Value.LicenseDatas.IssuedOn,
										LicenseParameters = pair.Value?.LicenseDatas?.Params?.Select(p => new PpObjVals { Pn = p.Key, Pv = p.Value }).ToList(),
										UsersCount = pair.Value.LicenseDatas.UsersCount,
										NonHybridUsersCount = pair.Value.LicenseDatas.NonHybridUsersCount,
										Key = pair.Value?.LicenseDatas?.Key,
										TrialKey = pair.Value?.LicenseDatas?.TrialHash,
									});
									continue;
								}
							}

							// Reached when the license is valid or not covered, and reports the
							// license's own state.
							result.Add(new LicenseExtensionInfo {
								Valid = pair.Value.Valid,
								ExtName = extensionName,
								LicenseType = extNoLiceces ? Resource.NoLicense : pair.Value.LicenseDatas.LicType.ToString(),
								Details = extNoLiceces ? string.Empty : pair.Value.LicenseMessage,
								Expired = !extNoLiceces ? pair.Value.LicenseDatas.Expiration ?? string.Empty : string.Empty,
								FreeWareMode = pair.Value.FreeWareMode,
								ExtId = extID,
								IssuedTo = pair.Value.LicenseDatas.IssuedTo,
								IssuedOn = pair.Value.LicenseDatas.IssuedOn,
								LicenseParameters = pair.Value?.LicenseDatas?.Params?.Select(p => new PpObjVals { Pn = p.Key, Pv = p.Value }).ToList(),
								UsersCount = pair.Value.LicenseDatas.UsersCount,
								NonHybridUsersCount = pair.Value.LicenseDatas.NonHybridUsersCount,
								Key = pair.Value?.LicenseDatas?.Key,
								TrialKey = pair.Value?.LicenseDatas?.TrialHash,
							});
						}
					} else {
						var extension = extensions.Find(m => string.Compare(m.Id, extID, StringComparison.OrdinalIgnoreCase) == 0);
						if (extension != null && pair.Value != null && pair.Value.LicenseDatas != null) {
							var extNoLiceces = extension.NoTrial && !(pair.Value.Valid) && string.Compare(pair.Value.LicenseDatas.Expiration, "1600-01-01", StringComparison.Ordinal) == 0;
							var extensionName = extension.Name;
							// Under Essentials only these three base keys are covered; enterprise
							// covers every key outside the excluded list.
							if (!pair.Value.Valid) {
								if (
									(hasValidEnterpriseLicense && !isExtensionNotIncludedIntoEnterpriseLicensePlan) ||
									(hasValidEssentialLicense && (pair.Key == "PM.Ext.AD" || pair.Key == "PM.Ext.ExchangeOnPrem" || pair.Key == "PM.Ext.Utils"))
								) {
									result.Add(new LicenseExtensionInfo {
										Valid = true,
										ExtName = extensionName,
										LicenseType = manageAndProtectLicenseMode,
										Details = string.Empty,
										Expired = string.Empty,
										FreeWareMode = false,
										ExtId = extID,
										IssuedTo = pair.Value.LicenseDatas.IssuedTo,
										IssuedOn = pair.Value.LicenseDatas.IssuedOn,
										LicenseParameters = pair.Value?.LicenseDatas?.Params?.Select(p => new PpObjVals { Pn = p.Key, Pv = p.Value }).ToList(),
										UsersCount = pair.Value.LicenseDatas.UsersCount,
										NonHybridUsersCount = pair.Value.LicenseDatas.NonHybridUsersCount,
										Key = pair.Value?.LicenseDatas?.Key,
										TrialKey = pair.Value?.LicenseDatas?.TrialHash,
									});
									continue;
								}
							}

							result.Add(new LicenseExtensionInfo {
								Valid = pair.Value.Valid,
								ExtName = extensionName,
								LicenseType = extNoLiceces ? Resource.NoLicense : pair.Value.LicenseDatas.LicType.ToString(),
								Details = extNoLiceces ? string.Empty : pair.Value.LicenseMessage,
								Expired = !extNoLiceces ? pair.Value.LicenseDatas.Expiration ?? string.Empty : string.Empty,
								FreeWareMode = pair.Value.FreeWareMode,
								ExtId = extID,
								IssuedTo = pair.Value.LicenseDatas.IssuedTo,
								IssuedOn = pair.Value.LicenseDatas.IssuedOn,
								LicenseParameters = pair.Value?.LicenseDatas?.Params?.Select(p => new PpObjVals { Pn = p.Key, Pv = p.Value }).ToList(),
								UsersCount = pair.Value.LicenseDatas.UsersCount,
								NonHybridUsersCount = pair.Value.LicenseDatas.NonHybridUsersCount,
								Key = pair.Value?.LicenseDatas?.Key,
								TrialKey = pair.Value?.LicenseDatas?.TrialHash,
							});
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns true once a valid license is saved. It returns false when validation fails or a
		/// non-fault exception is logged, and it rethrows a FaultException.
		/// </summary>
		public bool SetupLicense(string license) {
			try {
				var extensions = GetModules();
				var licValidator = new LicenseValidator();
				var licData = LicenseData.FromXml(license);
				var extID = licData.Product;
				// Special licenses are checked against the major product version of the running
				// service assembly.
				var serviceMajorVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductMajorPart;
				// A special key that fails validation is not rejected here. It falls through to
				// the extension path, which throws a FaultException unless a module has that id.
				if (SpecialLicenses.Contains(extID) && licValidator.CheckLicense(licData, serviceMajorVersion, extID).IsValid) {
					// Treat as service license key
					_dbManager.SaveLicense(extID, licData);
					// After saving, in-memory license state is reloaded, cached cmdlet info reset,
					// all sessions marked for rebuild, queued executions cleared, and registration
					// data updated. The extension path below repeats the same sequence.
					UpdateLicenseInfo();
					ResetAllComandLetsInfos();
					PsSessionManager.MarkAlltoRebuild();
					ClearExecutionQueue();
					CPSHost.UpdateSFLeadS(_dbManager, this, string.Empty, string.Empty);
					_dbManager.ResetSFRegDate();
					return true;
				}
				// A "-DG" license is looked up by its base module id, but the full id with the
				// suffix is still passed to CheckLicense and SaveLicense.
				var m_extID = extID;
				if (extID.EndsWith("-DG"))
					m_extID = extID.Substring(0, extID.Length - 3);

				// Matching here is ordinal and case-sensitive, while GetLicensesInfo matches
				// ignoring case.
				var extension = extensions.Find(p => String.CompareOrdinal(p.Id, m_extID) == 0);
				if (extension == null)
					throw new FaultException("Extension not found for this license.");

				// Defaults to 1 when the version is blank or unparsable. For example "3.2.1" gives
				// 3 and "5" gives 5, while "x.1" throws in Convert, is logged, and leaves 1.
				var extensionMajorVersion = 1;
				if (!string.IsNullOrWhiteSpace(extension.Version)) {
					try {
						if (extension.Version.Contains('.')) {
							var versionParts = extension.Version.Split('.');
							if (versionParts.Any())
								extensionMajorVersion = Convert.ToInt32(versionParts[0]);
						} else {
							extensionMajorVersion = Convert.ToInt32(extension.Version);
						}
					} catch (Exception ex) {
						PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
					}
				}

				if (licValidator.CheckLicense(licData, extensionMajorVersion, extID).IsValid) {
					_dbManager.SaveLicense(extID, licData);
					UpdateLicenseInfo();
					ResetAllComandLetsInfos();
					PsSessionManager.MarkAlltoRebuild();
					ClearExecutionQueue();
					CPSHost.UpdateSFLeadS(_dbManager, this, string.Empty, string.Empty);
					_dbManager.ResetSFRegDate();
					return true;
				}
			} catch (FaultException fe) {
				PolicyManagerWindowsService.GetLog().Trace(fe, "SetupLicense>>");
				throw;
			} catch (Exception ex) {
				PolicyManagerWindowsService.GetLog().Trace(ex, "SetupLicense>");
			}

			return false;
		}
		
		public string CreateEmptyExtensionData(ExtensionContentData extData) {
			return _modulesLoader.CreateEmptyExtensionData(extData);
		}

		public bool SaveExtensionsData(ExtensionContentData extData) {
			return _modulesLoader.SaveExtensionsData(extData);
		}
	}
}
