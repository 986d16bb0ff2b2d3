/*
 * Keeps an object's suspend marker, delayed-action records, extra-info XML and reports as string
 * values of its multi-valued accountNameHistory attribute. Each method opens the object through
 * ConnectionManager.CreateDirectoryEntry, scans or edits that attribute's values, then commits.
 * Values are recognised by exact match (the suspend marker), by prefix (extra-info XML) or by
 * substring (delayed records and reports). Failures are logged and turned into false, empty or
 * null results, and two writers also show a message box unless IsSilentMode is set. Zip and Unzip
 * are independent gzip helpers for UTF-8 text.
 */
using Cyverex.SuspendTool.Extension.AD;
using System;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Cyverex.SuspendTool.Extension {
    class SuspendStatusManger {
        private readonly ConnectionManager _connectionManager;

        /// <summary>
        /// Matches the attribute text that ReportBag.ToXML produces for a bag whose ReportType is
        /// "SuspendReport", so these strings can be passed as reportType to find stored reports.
        /// </summary>
        public static string SuspendReportId = "type=\"SuspendReport\"";
        public static string UndoSuspendReportId = "type=\"UndoSuspendReport\"";

        /// <summary>
        /// A value equal to this, ignoring case, marks the object as suspended.
        /// </summary>
        private const string suspendFlag= "<objectsuspended/>";
        private const string suspendFlagAttribute = "accountNameHistory";
        public const string casyoSuspendAddInfoFlag = "<cyverexSCTag";
        private const string delayedSuspendFlag = "<suspendOn date=\"{0}\"/>"; // 2020-01-15T16:17:44.002Z
        private const string delayedUndoSuspendFlag = "<undoSuspendOn  date=\"{0}\"/>";
        /// <summary>
        /// Removal matches delayed records only on these opening-tag texts, not on the full formats
        /// above.
        /// </summary>
        private const string delayedSuspendFlagHead = "<suspendOn";
        private const string delayedUndoSuspendFlagHead = "<undoSuspendOn";
        /// <summary>
        /// Set by the constructor. When true, failures in RemoveDelayedSuspendUndoSuspendFlag and
        /// WriteReport are only logged, with no message box.
        /// </summary>
        public bool IsSilentMode
        {
            get;
            set;
        }

        public SuspendStatusManger(ConnectionManager connectionManager, bool isSilentMode = false) {
            _connectionManager = connectionManager;
            IsSilentMode = isSilentMode;
        }

        /// <summary>
        /// Deletes every delayed-suspend record when suspend is true, or every delayed-undo record
        /// when it is false. It returns true even when nothing matched; false means the read or the
        /// commit threw.
        /// </summary>
        public bool RemoveDelayedSuspendUndoSuspendFlag(string strLdapPath, bool suspend) {
            ADUCMenuExtension.GetLogger().Trace(string.Format("RemoveDelayedSuspendFlag>> Path={0}, suspend={1}",
                strLdapPath, suspend));
            try {
                using (DirectoryEntry entry = _connectionManager.CreateDirectoryEntry(strLdapPath, true)) {
                    bool isModified = false;
                    PropertyValueCollection c = entry.Properties[suspendFlagAttribute];
                    if (c.Count > 0) {
                        // Walking the indices downward keeps the lower indices valid after each
                        // RemoveAt.
                        for (int j = c.Count - 1; j >= 0; j--) {
                            if (((string)c[j]).Contains(suspend? delayedSuspendFlagHead: delayedUndoSuspendFlagHead)) {
                                c.RemoveAt(j);
                                isModified = true;
                                ADUCMenuExtension.GetLogger().Trace("RemoveDelayedSuspendFlag>>: Remove record");
                            }
                        }
                    }

                    // Commits only when something was removed, so an untouched object is not
                    // written.
                    if (isModified) {
                        ADUCMenuExtension.GetLogger().Trace("RemoveDelayedSuspendFlag: CommitChanges");
                        entry.CommitChanges();
                        ADUCMenuExtension.GetLogger().Trace("RemoveDelayedSuspendFlag: CommitChanges - Success");
                    }
                    return true;
                }
            }
            catch (Exception ex) {
                ADUCMenuExtension.GetLogger().Error("RemoveDelayedSuspendFlag: CommitChanges Failed");
                if (!IsSilentMode)
                {
                    MessageBox.Show(Resources.CantWriteReportToAd, Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                ADUCMenuExtension.GetLogger().ErrorException("Exception: RemoveDelayedSuspendFlag", ex);
            }
            return false;
        }

        /// <summary>
        /// Removes every value that starts with casyoSuspendAddInfoFlag and reports whether any
        /// matched. Unlike the delayed-flag removal, it never shows a message box.
        /// </summary>
        public bool RemoveSuspendAdditionalInfoFlag(string strLdapPath) {
            bool isModified = false;

            ADUCMenuExtension.GetLogger().Trace(string.Format("RemoveSuspendAdditionalInfoFlag>> Path={0}", strLdapPath));
            try {
                using (DirectoryEntry entry = _connectionManager.CreateDirectoryEntry(strLdapPath, true)) {
                    PropertyValueCollection c = entry.Properties[suspendFlagAttribute];
                    if (c.Count > 0) {
                        for (int j = c.Count - 1; j >= 0; j--) {
                            if (((string)c[j]).StartsWith(casyoSuspendAddInfoFlag)) {
                                c.RemoveAt(j);
                                isModified = true;
                                ADUCMenuExtension.GetLogger().Trace("RemoveSuspendAdditionalInfoFlag>>: Remove record");
                            }
                        }
                    }

                    if (isModified) {
                        ADUCMenuExtension.GetLogger().Trace("RemoveSuspendAdditionalInfoFlag: CommitChanges");
                        entry.CommitChanges();
                        ADUCMenuExtension.GetLogger().Trace("RemoveSuspendAdditionalInfoFlag: CommitChanges - Success");
                    }
                }
            }
            catch (Exception ex) {
                ADUCMenuExtension.GetLogger().ErrorException("Exception: RemoveSuspendAdditionalInfoFlag", ex);
            }
            return isModified;
        }

        /// <summary>
        /// Replaces the delayed record of one kind by removing the old ones first, so this path
        /// leaves at most one suspend and one undo record. A failed removal returns false before
        /// anything is added.
        /// </summary>
        public bool SetDelayedSuspendUndoSuspendFlag(string strLdapPath, DateTime dt, bool suspend) {
            if (!RemoveDelayedSuspendUndoSuspendFlag(strLdapPath, suspend))
                return false;

            // 2020-01-15T16:17:44.002Z
            string strDateString = dt.ToString("yyyy-MM-ddTHH:mm:ss.002Z");

            ADUCMenuExtension.GetLogger().Trace(string.Format("SetDelayedSuspendUndoSuspendFlag:Path={0},suspend={1},date={2}",
                strLdapPath, suspend, strDateString));
            try {
                // A second entry is opened because the removal above committed through its own
                // entry. In the date pattern, T, Z and the digits 002 are not DateTime format
                // specifiers and are copied as written, so every stamp ends in ".002Z".
                using (DirectoryEntry entry = _connectionManager.CreateDirectoryEntry(strLdapPath, true)) {
                    string strRecord = string.Format(suspend?delayedSuspendFlag:delayedUndoSuspendFlag, strDateString);
                    ADUCMenuExtension.GetLogger().Trace("Add delayed suspend flag.");
                    entry.Properties[suspendFlagAttribute].Add(strRecord);
                    entry.CommitChanges();
                    return true;
                }
            } catch(Exception ex) {
                ADUCMenuExtension.GetLogger().Error("Exception: SetDelayedSuspendUndoSuspendFlag, Error={0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reports whether the suspend marker is present and whether any value contains
        /// SuspendReportId. It also takes the last value starting with casyoSuspendAddInfoFlag and
        /// reads that value's ticket and initiator attributes into the out strings.
        /// </summary>
        public bool IsObjectSuspended(string strLdapPath, out bool containsReportData, out string ticketOut, out string inititorOut) {
            ticketOut = string.Empty;
            inititorOut = string.Empty;

            ADUCMenuExtension.GetLogger().Trace("IsObjectSuspended");
            ADUCMenuExtension.GetLogger().Trace(string.Format("objectPath={0}\n Suspend attribute:{1}",
                strLdapPath, suspendFlagAttribute));
            containsReportData = false;
            bool isSuspendDisabled = false;
            try {
                string CyverexAddInfoXml = string.Empty;
                using (DirectoryEntry entry = _connectionManager.CreateDirectoryEntry(strLdapPath, true)) {
                    PropertyValueCollection c = entry.Properties[suspendFlagAttribute];
                    if (c == null) {
                        return false;
                    }

                    foreach (string v in c) {
                        ADUCMenuExtension.GetLogger().Trace(string.Format("Value:{0}", v));

                        if (string.Compare(v, suspendFlag, StringComparison.OrdinalIgnoreCase) == 0) {
                            ADUCMenuExtension.GetLogger().Trace("Object suspended.");
                            isSuspendDisabled = true;
                        }

                        if (v.Contains(SuspendReportId)) {
                            ADUCMenuExtension.GetLogger().Trace("Object contains suspend report data.");
                            containsReportData = true;
                        }

                        if (v.StartsWith(casyoSuspendAddInfoFlag)) {
                            CyverexAddInfoXml = v;
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(CyverexAddInfoXml)) {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(CyverexAddInfoXml);
                    // Looping over the document's top-level nodes reaches the root element. A node
                    // lacking either attribute throws, and the catch below logs it.
                    foreach (XmlNode node in xmlDoc) {
                        if (node != null && node.Attributes != null) {
                            ticketOut = node.Attributes["ticket"].Value;
                            inititorOut = node.Attributes["initiator"].Value;
                        }
                    }
                }
            } catch (Exception ex) {
                // Exceptions never escape. The result is whatever the scan had found before the
                // failure, or false if the entry could not be opened.
                ADUCMenuExtension.GetLogger().Error("Exception: IsObjectSuspended, Error={0}", ex.Message);
            }

            return isSuspendDisabled;
        }

        /// <summary>
        /// Adds the marker when suspend is true and removes it otherwise, then commits. It returns
        /// false only when an exception was caught.
        /// </summary>
        public bool SetSuspendStatus(string strLdapPath, bool suspend) {
            ADUCMenuExtension.GetLogger().Trace(string.Format("SetSuspendStatus:Path={0},suspend={1}",
                strLdapPath, suspend));
            try {
                using (DirectoryEntry entry = _connectionManager.CreateDirectoryEntry(strLdapPath, true)) {
                    if (suspend) {
                        ADUCMenuExtension.GetLogger().Trace("Add suspend flag.");
                        entry.Properties[suspendFlagAttribute].Add(suspendFlag);
                    } else {
                        ADUCMenuExtension.GetLogger().Trace("Remove suspend flag.");
                        entry.Properties[suspendFlagAttribute].Remove(suspendFlag);
                    }
                    entry.CommitChanges();
                    return true;
                }
            } catch(Exception ex) {
                ADUCMenuExtension.GetLogger().Error("Exception: SetSuspendStatus, Error={0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the value with the highest index that contains reportType. It returns an empty
        /// string when no value matches and null when reading threw, so callers can tell "no
        /// report" from "could not read".
        /// </summary>
        public string ReadReport(string strLdapPath, string reportType) {
            try {
                string result = string.Empty;
                using (DirectoryEntry entry = _connectionManager.CreateDirectoryEntry(strLdapPath, true)) {
                    PropertyValueCollection c = entry.Properties[suspendFlagAttribute];
                    if (c.Count > 0) {
                        for (int j = c.Count - 1; j >= 0; j--) {
                            if (((string)c[j]).Contains(reportType)) {
                                result = (string)c[j];
                                break;
                            }
                        }
                    }
                }

                return result;
            }
            catch (Exception ex) {
                ADUCMenuExtension.GetLogger().ErrorException("Exception: WriteReport", ex);
            }
            return null;
        }

        /// <summary>
        /// Replaces stored reports: every value containing reportType is dropped, data is appended,
        /// and both changes go out in one commit. A later call removes this record only if data
        /// itself contains reportType, as a ReportBag XML of that type does.
        /// </summary>
        public bool WriteReport(string strLdapPath, string reportType, string data) {
            ADUCMenuExtension.GetLogger().Trace(string.Format("WriteReport: reportType={0}",
                    reportType));
            try {
                using (DirectoryEntry entry = _connectionManager.CreateDirectoryEntry(strLdapPath, true)) {
                    PropertyValueCollection c = entry.Properties[suspendFlagAttribute];
                    if (c.Count > 0) {
                        for (int j = c.Count-1; j >= 0; j--) {
                            if (((string)c[j]).Contains(reportType)) {
                                c.RemoveAt(j);
                                ADUCMenuExtension.GetLogger().Trace("WriteReport: Remove old report record");
                            }
                        }
                    }

                    string strRecord = data;
                    ADUCMenuExtension.GetLogger().Trace("Write report XML");
                    ADUCMenuExtension.GetLogger().Trace(strRecord);
                    entry.Properties[suspendFlagAttribute].Add(strRecord);

                    ADUCMenuExtension.GetLogger().Trace("WriteReport: CommitChanges");
                    entry.CommitChanges();
                    ADUCMenuExtension.GetLogger().Trace("WriteReport: CommitChanges - Success");
                    return true;
                }
            }
            catch (Exception ex) {
                ADUCMenuExtension.GetLogger().Error("WriteReport: CommitChanges Failed");
                if (!IsSilentMode)
                {
                    MessageBox.Show(Resources.CantWriteReportToAd, Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                ADUCMenuExtension.GetLogger().ErrorException("Exception: WriteReport", ex);
            }
            return false;
            
        }


        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0.
        /// </summary>
        public static void CopyTo(Stream src, Stream dest) {
            var bytes = new byte[4096];
            int cnt;
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0) {
                dest.Write(bytes, 0, cnt);
            }
        }

        public static byte[] Zip(string str) {
            ADUCMenuExtension.GetLogger().Trace("Zip>>");
            using (MemoryStream msi = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var mso = new MemoryStream()) {
                // The GZipStream is disposed before ToArray so that its last block and trailer are
                // written into mso; reading earlier would return incomplete data.
                using (var gs = new GZipStream(mso, CompressionMode.Compress)) {
                    CopyTo(msi, gs);
                }
                ADUCMenuExtension.GetLogger().Trace("Zip<<");
                return mso.ToArray();
            }
        }

        /// <summary>
        /// Reverses Zip: it decompresses gzip bytes and decodes them as UTF-8, so Unzip(Zip(s))
        /// equals s.
        /// </summary>
        public static string Unzip(byte[] bytes) {
            ADUCMenuExtension.GetLogger().Trace("Unzip>>");
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream()) {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress)) {
                    CopyTo(gs, mso);
                }
                ADUCMenuExtension.GetLogger().Trace("Unzip<<");
                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }
    }
}
