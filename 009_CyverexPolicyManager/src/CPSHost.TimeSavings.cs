/*
 * Turns rule run history into per-day time-savings figures and running per-rule totals, and
 * launches cmd.exe and PowerShell processes for custom scripts, as part of the CPSHost class.
 * ProceedTimeSavingRecords reads run records newer than the last stored time-saving timestamp from
 * _dbManager. It buckets them by local day and by time-save tag, multiplies each run's object or
 * member count by a per-rule or per-group seconds value, and writes one summary per day and tag
 * plus updated run and error counts. RunCustomPSProcess makes sure a wrapper script exists under
 * ProgramData, passes the caller's parameters to it as base64 JSON, waits up to a day and returns
 * standard output plus a trimmed first error from ExtractFirstErrorFromSource. The remaining
 * members transform XML through a cached stylesheet, convert string or nullable dates to UTC for
 * database range queries and deletes, and split a date range into fixed-size day chunks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;

using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Communication;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Monitoring;

using Newtonsoft.Json;
using System.Net.Mail;
using Cyverex.PolicyManager.Common.Logging;
using System.Threading.Tasks;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        /// <summary>
        /// Applies the stylesheet returned by GetXsltCache for the given xslt text to xml and
        /// returns the output as a string, cut so it starts at the first "&lt;html". Output with no
        /// "&lt;html" is returned whole.
        /// </summary>
        private string TransformXML(string xml, string xslt)
        {
            var transform = GetXsltCache(xslt);

            string strResult = string.Empty;
            using (var reader = new StringReader(xml))
            {
                // The XML is loaded from the string into an XPathDocument, so malformed input
                // throws here and the exception reaches the caller; nothing in this method catches
                // it.
                var myXPathDoc = new XPathDocument(reader);
                using (StringWriter sw = new StringWriter())
                {
                    transform.Transform(myXPathDoc, null, sw);
                    strResult = sw.ToString();
                }
                // Anything written ahead of the markup, such as an XML declaration, is dropped:
                // for "<?xml version=\"1.0\"?><html>..." the result starts at "<html>". The search
                // is case-sensitive, so output containing only "<HTML" is kept whole.
                int htmlTagPos = strResult.IndexOf("<html");
                if (htmlTagPos != -1)
                {
                    strResult = strResult.Substring(htmlTagPos);
                }
            }

            return strResult;
        }

        /// <summary>
        /// Turns newly stored run history into daily time-savings summaries and adds to the
        /// per-rule total run and error counts. Runs are read from just after the last stored
        /// timestamp up to now, bucketed by local start day and tag, scored, and written in three
        /// batches (untagged, "SS", "SA") before the totals are merged. Any exception is logged and
        /// swallowed, so batches written before the failure stay stored.
        /// </summary>
        public bool ProceedTimeSavingRecords()
        {
            PolicyManagerWindowsService.GetLog().Trace("ProceedTimeSavingRecords>>");
            DateTime localNow;
            DateTime now = DateTime.Now;
            // localNow is fixed here, before now is reused below for the last stored timestamp, so
            // every summary's time of day comes from the real current local time.
            localNow = now.ToLocalTime();
            double sumOfTimeSavings = 0;
            int rulesRun = 0;
            bool isSwToFirstLogoff = false;
            try
            {
                var allDynamicGroupsDefinition = _dbManager.GetGroupsObj();

                var allRulesDefinition = _dbManager.GetRulesObj();

                // With no stored timestamp the window starts at 1900-01-01, so the first pass
                // covers all run history up to DateTime.UtcNow.
                var from = new DateTime(1900, 1, 1);
                var lastTs = _dbManager.GetLastTsRecord();
                // When an earlier pass left a timestamp, the window starts two seconds after it,
                // converted to UTC: for a stored 10:00:00 the next read begins at 10:00:02.
                if (lastTs.HasValue)
                {
                    now = lastTs.Value;
                    now = now.AddSeconds(2);
                    from = now.ToUniversalTime();
                }
                // Three day-keyed buckets keep untagged runs apart from runs tagged "SS" and "SA";
                // each bucket is scored in its own loop below and stored with its own tag.
                Dictionary<string, List<RunHistoryRecordForTimeSavings>> allRecordsTimeWiseRange = new Dictionary<string, List<RunHistoryRecordForTimeSavings>>();
                Dictionary<string, List<RunHistoryRecordForTimeSavings>> allRecordsTimeWiseRangeLogOn = new Dictionary<string, List<RunHistoryRecordForTimeSavings>>();
                Dictionary<string, List<RunHistoryRecordForTimeSavings>> allRecordsTimeWiseRangeActive = new Dictionary<string, List<RunHistoryRecordForTimeSavings>>();
                var runsTimeSavingTempRecords = _dbManager.GetRunHistoryRecordsRangeForTimeSavings(from, DateTime.UtcNow);
                // These counters cover this batch only and are added onto the stored totals at the
                // end. Example: three runs of one rule, two of them with ObjectsErrors above zero,
                // add 3 to its runs and 2 to its errors.
                Dictionary<Guid, long> recordsForTotalRuns = new Dictionary<Guid, long>();
                Dictionary<Guid, long> recordsForTotalErrors = new Dictionary<Guid, long>();
                if (runsTimeSavingTempRecords != null && runsTimeSavingTempRecords.Count > 0)
                {
                    foreach (var r in runsTimeSavingTempRecords)
                    {
                        // Every record in the window counts as a run, including those whose RuleId
                        // is Guid.Empty; those records are not counted for errors and are not
                        // placed in any bucket.
                        if (recordsForTotalRuns.ContainsKey(r.RuleId))
                        {
                            recordsForTotalRuns[r.RuleId] = recordsForTotalRuns[r.RuleId] + 1;
                        }
                        else
                            recordsForTotalRuns[r.RuleId] = 1;
                        if (r.RuleId != Guid.Empty)
                        {
                            // This counts runs that had at least one object error, not the errors
                            // themselves: a run with ObjectsErrors of 5 adds 1.
                            if (r.ObjectsErrors > 0)
                            {
                                if (recordsForTotalErrors.ContainsKey(r.RuleId))
                                {
                                    recordsForTotalErrors[r.RuleId] = recordsForTotalErrors[r.RuleId] + 1;
                                }
                                else
                                    recordsForTotalErrors[r.RuleId] = 1;
                            }
                            // Only an exact, case-sensitive "SS" or "SA" picks a special bucket; a
                            // null, blank or any other tag sends the record to the untagged
                            // bucket.
                            var isSwLogOn = !string.IsNullOrWhiteSpace(r.TimeSaveTag) && r.TimeSaveTag == "SS";
                            var isSwActive = !string.IsNullOrWhiteSpace(r.TimeSaveTag) && r.TimeSaveTag == "SA";
                            // from serves here as a scratch value; the query window has already
                            // been read, so overwriting it affects nothing else.
                            from = r.StartDateUtc;
                            var startDateLocal = from.ToLocalTime();
                            // The key is the local calendar day of the run start, as year-MM-dd
                            // with zero padding, so month 3 and day 7 give the suffix "03-07".
                            // Because the UTC start is converted to local time, a run late in the
                            // UTC day can fall on the next local day, depending on the server's
                            // time zone.
                            var key = string.Format("{0}-{1}-{2}", startDateLocal.Year, startDateLocal.Month.ToString("00"), startDateLocal.Day.ToString("00"));

                            if (isSwLogOn)
                            {
                                if (!allRecordsTimeWiseRangeLogOn.ContainsKey(key))
                                {
                                    allRecordsTimeWiseRangeLogOn[key] = new List<RunHistoryRecordForTimeSavings>();
                                }
                                allRecordsTimeWiseRangeLogOn[key].Add(r);
                            }
                            else if (isSwActive)
                            {
                                if (!allRecordsTimeWiseRangeActive.ContainsKey(key))
                                {
                                    allRecordsTimeWiseRangeActive[key] = new List<RunHistoryRecordForTimeSavings>();
                                }
                                allRecordsTimeWiseRangeActive[key].Add(r);
                            }
                            else
                            {
                                if (!allRecordsTimeWiseRange.ContainsKey(key))
                                {
                                    allRecordsTimeWiseRange[key] = new List<RunHistoryRecordForTimeSavings>();
                                }
                                allRecordsTimeWiseRange[key].Add(r);
                            }
                        }
                    }
                }

                //precess updates
                List<RunHistoryTimeSavingsData> timeSavingsList = new List<RunHistoryTimeSavingsData>();
                foreach (var kv in allRecordsTimeWiseRange)
                {
                    // Parsing the three parts relies on _splitCharTime splitting on the same
                    // separator the key was built with; otherwise int.Parse throws and the outer
                    // catch ends the whole pass.
                    string[] keyParts = kv.Key.Split(_splitCharTime);
                    int keyYear = int.Parse(keyParts[0]);
                    int keyMonth = int.Parse(keyParts[1]);
                    int keyDay = int.Parse(keyParts[2]);
                    // The date comes from the key, and the time of day comes from localNow. For a
                    // run on the 7th processed at 14:05:09, the figure is stored as the 7th at
                    // 14:05:09. A day earlier than localNow's day is stored at its last second.
                    var keyDate = new DateTime(keyYear, keyMonth, keyDay, localNow.Hour, localNow.Minute, localNow.Second, localNow.Millisecond);
                    if (keyDate.Date < localNow.Date) keyDate = keyDate.Date.AddDays(1).AddSeconds(-1);
                    // Both counters restart for each day, so each summary holds only its own day's
                    // runs.
                    sumOfTimeSavings = 0;
                    rulesRun = 0;
                    if (kv.Value != null && kv.Value.Count > 0)
                    {
                        foreach (var ritsr in kv.Value)
                        {
                            // Records of rules in SharedGuids.PredefinedRules add no savings,
                            // although they were already counted in the run and error totals
                            // above.
                            if (SharedGuids.PredefinedRules.Contains(ritsr.RuleId))
                            {
                                continue;
                            }
                            try
                            {
                                //find rule template
                                var rule = allRulesDefinition.Find(r => r.RuleId == ritsr.RuleId);

                                // A rule that is missing or has no categories falls through to the
                                // dynamic group branch below, so a RuleId found in neither list
                                // adds nothing.
                                if (rule != null &&
                                    rule.Categories != null && rule.Categories.Count > 0)
                                {

                                    // The seconds value normally comes from the rule's own
                                    // category named TimeSaveToken.
                                    var sourceTemplateTimeSavingCategory = rule.Categories.Find(c => c.Name == TimeSaveToken);

                                    // For ReadWrite and Exclusion rules with a
                                    // SourceTemplateRuleId, the template's category replaces the
                                    // rule's own. If the template has categories but none named
                                    // TimeSaveToken, the result is null and the rule adds nothing
                                    // even when it carries its own value. If the template is
                                    // missing or has no categories, the rule's own category is
                                    // kept.
                                    if (rule.Type == RuleTypeHandleEnum.ReadWrite ||
                                        rule.Type == RuleTypeHandleEnum.Exclusion)
                                    {
                                        //check is clone
                                        if (rule.SourceTemplateRuleId != Guid.Empty)
                                        {
                                            var sourceRule = allRulesDefinition.Find(r => r.RuleId == rule.SourceTemplateRuleId);
                                            if (sourceRule != null &&
                                                sourceRule.Categories != null && sourceRule.Categories.Count > 0)
                                            {
                                                sourceTemplateTimeSavingCategory = sourceRule.Categories.Find(c => c.Name == TimeSaveToken);
                                            }
                                        }
                                    }

                                    if (sourceTemplateTimeSavingCategory != null && !string.IsNullOrWhiteSpace(sourceTemplateTimeSavingCategory.Value))
                                    {
                                        // Commas become dots and TrimsChar characters are stripped
                                        // before an invariant-culture parse, so "1,5" is read as
                                        // 1.5 seconds. Text that still fails to parse is logged by
                                        // the inner catch and the record adds nothing.
                                        var timeSaveSecondsStr = sourceTemplateTimeSavingCategory.Value.Replace(",", ".");
                                        try
                                        {
                                            var timeSaveSeconds = double.Parse(timeSaveSecondsStr.Trim(TrimsChar), CultureInfo.InvariantCulture);
                                            // A value must be above 0.00001 and at least one found
                                            // object must have no error. Example: 10 objects
                                            // found, 2 errors and 1.5 seconds per object give 8 ×
                                            // 1.5 = 12 seconds and one rule run.
                                            if (timeSaveSeconds > 0.00001 && (ritsr.ObjectsFound - ritsr.ObjectsErrors) >= 1)
                                            {
                                                var timeSavingForRun = (ritsr.ObjectsFound - ritsr.ObjectsErrors) * timeSaveSeconds;
                                                sumOfTimeSavings = sumOfTimeSavings + timeSavingForRun;
                                                rulesRun = rulesRun + 1;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace(ex, "ProceedTimeSavingRecords>>");
                                        }
                                    }
                                }
                                else
                                {
                                    // Records with no categorized rule are looked up among dynamic
                                    // group definitions by the same id. Each member added or
                                    // removed earns DGTimeSaving, so 3 added and 2 removed give 5
                                    // × DGTimeSaving.
                                    var dg = allDynamicGroupsDefinition.Find(r => r.RuleId == ritsr.RuleId);
                                    if (dg != null &&
                                        (ritsr.MembersAdded + ritsr.MembersRemoved) >= 1)
                                    {
                                        var timeSavingForRun = (ritsr.MembersAdded + ritsr.MembersRemoved) * DGTimeSaving;
                                        sumOfTimeSavings = sumOfTimeSavings + timeSavingForRun;
                                        rulesRun = rulesRun + 1;
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // A failure on one record is logged and only that record is
                                // skipped; the day's other records still count.
                                PolicyManagerWindowsService.GetLog().Trace(ex, "ProceedTimeSavingRecords>>");
                            }
                        }
                    }
                    // One summary is written per day key even when the sum is zero, for example
                    // when every record that day belongs to a predefined rule. The empty tag marks
                    // untagged runs.
                    timeSavingsList.Add(new RunHistoryTimeSavingsData()
                    {
                        SumOfTimeSavings = sumOfTimeSavings,
                        RulesRun = rulesRun,
                        DateOfCollecting = keyDate,
                        Tag = string.Empty
                    });
                    PolicyManagerWindowsService.GetLog().Trace("TimeSaving amount: {0}", sumOfTimeSavings);
                }
                // An empty batch makes no database call.
                if (timeSavingsList.Count > 0)
                {
                    _dbManager.AddTimeSavingRecord(timeSavingsList);
                }

                //precess logOn updates
                List<RunHistoryTimeSavingsData> timeSavingsListLogOn = new List<RunHistoryTimeSavingsData>();
                // Same scoring as the untagged loop, with two differences: each record's
                // TimeSavings text is set to its own figure, and the summaries are stored with tag
                // "SS".
                foreach (var kv in allRecordsTimeWiseRangeLogOn)
                {
                    string[] keyParts = kv.Key.Split(_splitCharTime);
                    int keyYear = int.Parse(keyParts[0]);
                    int keyMonth = int.Parse(keyParts[1]);
                    int keyDay = int.Parse(keyParts[2]);
                    var keyDate = new DateTime(keyYear, keyMonth, keyDay, localNow.Hour, localNow.Minute, localNow.Second, localNow.Millisecond);
                    if (keyDate.Date < localNow.Date) keyDate = keyDate.Date.AddDays(1).AddSeconds(-1);
                    sumOfTimeSavings = 0;
                    rulesRun = 0;
                    if (kv.Value != null && kv.Value.Count > 0)
                    {
                        foreach (var ritsr in kv.Value)
                        {
                            if (SharedGuids.PredefinedRules.Contains(ritsr.RuleId))
                            {
                                continue;
                            }
                            // TimeSavings is cleared first, so a record that earns nothing, or
                            // whose value fails to parse, carries empty text rather than a figure
                            // from before.
                            try
                            {
                                //find rule template
                                ritsr.TimeSavings = string.Empty;
                                var rule = allRulesDefinition.Find(r => r.RuleId == ritsr.RuleId);

                                if (rule != null &&
                                    rule.Categories != null && rule.Categories.Count > 0)
                                {

                                    var sourceTemplateTimeSavingCategory = rule.Categories.Find(c => c.Name == TimeSaveToken);

                                    if (rule.Type == RuleTypeHandleEnum.ReadWrite ||
                                        rule.Type == RuleTypeHandleEnum.Exclusion)
                                    {
                                        //check is clone
                                        if (rule.SourceTemplateRuleId != Guid.Empty)
                                        {
                                            var sourceRule = allRulesDefinition.Find(r => r.RuleId == rule.SourceTemplateRuleId);
                                            if (sourceRule != null &&
                                                sourceRule.Categories != null && sourceRule.Categories.Count > 0)
                                            {
                                                sourceTemplateTimeSavingCategory = sourceRule.Categories.Find(c => c.Name == TimeSaveToken);
                                            }
                                        }
                                    }

                                    if (sourceTemplateTimeSavingCategory != null && !string.IsNullOrWhiteSpace(sourceTemplateTimeSavingCategory.Value))
                                    {
                                        var timeSaveSecondsStr = sourceTemplateTimeSavingCategory.Value.Replace(",", ".");
                                        try
                                        {
                                            var timeSaveSeconds = double.Parse(timeSaveSecondsStr.Trim(TrimsChar), CultureInfo.InvariantCulture);
                                            if (timeSaveSeconds > 0.00001 && (ritsr.ObjectsFound - ritsr.ObjectsErrors) >= 1)
                                            {
                                                var timeSavingForRun = (ritsr.ObjectsFound - ritsr.ObjectsErrors) * timeSaveSeconds;
                                                sumOfTimeSavings = sumOfTimeSavings + timeSavingForRun;
                                                // The per-record figure is formatted with "0.#", so
                                                // 12 shows as "12" and 12.34 as "12.3", and put into
                                                // Resource.Cyverex_TimeSaveReportValue. The text
                                                // stays on the record objects returned by the range
                                                // query.
                                                ritsr.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, timeSavingForRun.ToString("0.#"));
                                                rulesRun = rulesRun + 1;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace(ex, "ProceedTimeSavingRecords>>");
                                        }
                                    }
                                }
                                else
                                {
                                    var dg = allDynamicGroupsDefinition.Find(r => r.RuleId == ritsr.RuleId);
                                    if (dg != null &&
                                        (ritsr.MembersAdded + ritsr.MembersRemoved) >= 1)
                                    {
                                        var timeSavingForRun = (ritsr.MembersAdded + ritsr.MembersRemoved) * DGTimeSaving;
                                        // Group figures get the same text format as rule figures.
                                        ritsr.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, timeSavingForRun.ToString("0.#"));
                                        sumOfTimeSavings = sumOfTimeSavings + timeSavingForRun;
                                        rulesRun = rulesRun + 1;
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "ProceedTimeSavingRecords>>");
                            }
                        }
                    }
                    // Stored with tag "SS", as a batch separate from the untagged one written
                    // above.
                    timeSavingsListLogOn.Add(new RunHistoryTimeSavingsData()
                    {
                        SumOfTimeSavings = sumOfTimeSavings,
                        RulesRun = rulesRun,
                        DateOfCollecting = keyDate,
                        Tag = "SS"
                    });
                    PolicyManagerWindowsService.GetLog().Trace("TimeSaving amount SS: {0}", sumOfTimeSavings);
                }
                if (timeSavingsListLogOn.Count > 0)
                {
                    _dbManager.AddTimeSavingRecord(timeSavingsListLogOn);
                }

                //precess Active updates
                List<RunHistoryTimeSavingsData> timeSavingsListActive = new List<RunHistoryTimeSavingsData>();
                // Third pass, identical to the "SS" loop except that its summaries are stored with
                // tag "SA".
                foreach (var kv in allRecordsTimeWiseRangeActive)
                {
                    string[] keyParts = kv.Key.Split(_splitCharTime);
                    int keyYear = int.Parse(keyParts[0]);
                    int keyMonth = int.Parse(keyParts[1]);
                    int keyDay = int.Parse(keyParts[2]);
                    var keyDate = new DateTime(keyYear, keyMonth, keyDay, localNow.Hour, localNow.Minute, localNow.Second, localNow.Millisecond);
                    if (keyDate.Date < localNow.Date) keyDate = keyDate.Date.AddDays(1).AddSeconds(-1);
                    sumOfTimeSavings = 0;
                    rulesRun = 0;
                    if (kv.Value != null && kv.Value.Count > 0)
                    {
                        foreach (var ritsr in kv.Value)
                        {
                            if (SharedGuids.PredefinedRules.Contains(ritsr.RuleId))
                            {
                                continue;
                            }
                            try
                            {
                                //find rule template
                                ritsr.TimeSavings = string.Empty;
                                var rule = allRulesDefinition.Find(r => r.RuleId == ritsr.RuleId);

                                if (rule != null &&
                                    rule.Categories != null && rule.Categories.Count > 0)
                                {

                                    var sourceTemplateTimeSavingCategory = rule.Categories.Find(c => c.Name == TimeSaveToken);

                                    if (rule.Type == RuleTypeHandleEnum.ReadWrite ||
                                        rule.Type == RuleTypeHandleEnum.Exclusion)
                                    {
                                        //check is clone
                                        if (rule.SourceTemplateRuleId != Guid.Empty)
                                        {
                                            var sourceRule = allRulesDefinition.Find(r => r.RuleId == rule.SourceTemplateRuleId);
                                            if (sourceRule != null &&
                                                sourceRule.Categories != null && sourceRule.Categories.Count > 0)
                                            {
                                                sourceTemplateTimeSavingCategory = sourceRule.Categories.Find(c => c.Name == TimeSaveToken);
                                            }
                                        }
                                    }

                                    if (sourceTemplateTimeSavingCategory != null && !string.IsNullOrWhiteSpace(sourceTemplateTimeSavingCategory.Value))
                                    {
                                        var timeSaveSecondsStr = sourceTemplateTimeSavingCategory.Value.Replace(",", ".");
                                        try
                                        {
                                            var timeSaveSeconds = double.Parse(timeSaveSecondsStr.Trim(TrimsChar), CultureInfo.InvariantCulture);
                                            if (timeSaveSeconds > 0.00001 && (ritsr.ObjectsFound - ritsr.ObjectsErrors) >= 1)
                                            {
                                                var timeSavingForRun = (ritsr.ObjectsFound - ritsr.ObjectsErrors) * timeSaveSeconds;
                                                sumOfTimeSavings = sumOfTimeSavings + timeSavingForRun;
                                                ritsr.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, timeSavingForRun.ToString("0.#"));
                                                rulesRun = rulesRun + 1;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace(ex, "ProceedTimeSavingRecords>>");
                                        }
                                    }
                                }
                                else
                                {
                                    var dg = allDynamicGroupsDefinition.Find(r => r.RuleId == ritsr.RuleId);
                                    if (dg != null &&
                                        (ritsr.MembersAdded + ritsr.MembersRemoved) >= 1)
                                    {
                                        var timeSavingForRun = (ritsr.MembersAdded + ritsr.MembersRemoved) * DGTimeSaving;
                                        ritsr.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, timeSavingForRun.ToString("0.#"));
                                        sumOfTimeSavings = sumOfTimeSavings + timeSavingForRun;
                                        rulesRun = rulesRun + 1;
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "ProceedTimeSavingRecords>>");
                            }
                        }
                    }
                    // Tag "SA" keeps these figures apart from the untagged and "SS" summaries for
                    // the same day.
                    timeSavingsListActive.Add(new RunHistoryTimeSavingsData()
                    {
                        SumOfTimeSavings = sumOfTimeSavings,
                        RulesRun = rulesRun,
                        DateOfCollecting = keyDate,
                        Tag = "SA"
                    });
                    PolicyManagerWindowsService.GetLog().Trace("TimeSaving amount SS: {0}", sumOfTimeSavings);
                }
                if (timeSavingsListActive.Count > 0)
                {
                    _dbManager.AddTimeSavingRecord(timeSavingsListActive);
                }

                // Run counts are merged by read, add and write back: stored totals are fetched,
                // this batch's counts are added per rule, and the whole dictionary is saved. A
                // stored 40 plus 3 new runs becomes 43, and a rule seen for the first time starts
                // at its batch count.
                if (recordsForTotalRuns.Count > 0)
                {
                    PolicyManagerWindowsService.GetLog().Trace("ProceedTimeSavingRecords Write Total runs>>");
                    var existingValues = _dbManager.GetTotalRunsInfo();
                    foreach (var kv in recordsForTotalRuns)
                    {
                        if (existingValues.ContainsKey(kv.Key))
                        {
                            existingValues[kv.Key] = existingValues[kv.Key] + kv.Value;
                        }
                        else
                        {
                            existingValues[kv.Key] = kv.Value;
                        }
                    }
                    _dbManager.UpdateTotalRunsInfo(existingValues);
                    PolicyManagerWindowsService.GetLog().Trace("ProceedTimeSavingRecords Write Total runs<<");
                }

                // Error counts are merged the same way. Both merges run after all three summary
                // batches, so a failure in any earlier stage leaves the totals unchanged for this
                // pass.
                if (recordsForTotalErrors.Count > 0)
                {
                    PolicyManagerWindowsService.GetLog().Trace("ProceedTimeSavingRecords Write Total errors>>");
                    var existingValues = _dbManager.GetTotalErrorsInfo();
                    foreach (var kv in recordsForTotalErrors)
                    {
                        if (existingValues.ContainsKey(kv.Key))
                        {
                            existingValues[kv.Key] = existingValues[kv.Key] + kv.Value;
                        }
                        else
                        {
                            existingValues[kv.Key] = kv.Value;
                        }
                    }
                    _dbManager.UpdateTotalErrorsInfo(existingValues);
                    PolicyManagerWindowsService.GetLog().Trace("ProceedTimeSavingRecords Write Total errors<<");
                }
            }
            catch (Exception ex)
            {
                // Exceptions stop at this handler and are only traced; the caller gets a normal
                // return either way.
                PolicyManagerWindowsService.GetLog().Trace(ex, "ProceedTimeSavingRecords host>>");
            }

            return isSwToFirstLogoff;
        }

        /// <summary>
        /// Runs cmd.exe with paramStr as its raw argument string, hidden and with all three
        /// standard streams redirected. With waitForExit false it returns an empty string right
        /// after the start; with true it returns the captured standard output. Start failures are
        /// logged and also give an empty string.
        /// </summary>
        public string RunCustomCMDProcess(string paramStr, bool waitForExit = false)
        {
            try
            {
                using (Process proc = new Process())
                {
                    // %WINDIR% is expanded so the full System32 path is used instead of a PATH
                    // search.
                    string commandPath = System.Environment.ExpandEnvironmentVariables(@"%WINDIR%\System32\cmd.exe");
                    proc.StartInfo = new ProcessStartInfo(commandPath, paramStr);
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.ErrorDialog = false;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.RedirectStandardInput = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.Start();
                    if (waitForExit)
                    {
                        // Both streams are read asynchronously before the wait. The error text is
                        // read and discarded so the child does not stall on a full stderr pipe
                        // while stdout is collected.
                        Task<string> outputTask = proc.StandardOutput.ReadToEndAsync();
                        proc.StandardError.ReadToEndAsync();
                        // The wait is capped at 1 × 24 × 60 × 60 × 1000 = 86,400,000 ms, one day;
                        // outputTask.Result then blocks until standard output reaches its end.
                        proc.WaitForExit(1 * 24 * 60 * 60 * 1000);
                        return outputTask.Result;
                    }
                }

            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "RunCustomCMDProcess>>");
            }
            return string.Empty;
        }

        /// <summary>
        /// Doubles every embedded double quote, so a"b becomes a""b, for a value later placed
        /// inside double quotes on a command line. Null, empty or whitespace input is returned as
        /// given.
        /// </summary>
        private static string QuoteCmdLine(string instr)
        {
            if (string.IsNullOrWhiteSpace(instr))
            {
                return instr;
            }
            return instr.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Encodes the text as base64 of its UTF-8 bytes, so JSON with quotes and spaces travels as
        /// one token of letters, digits, '+', '/' and '='; "{}" becomes "e30=". Null, empty or
        /// whitespace input is returned as given.
        /// </summary>
        private static string QuoteDataCmdLine(string instr)
        {
            if (string.IsNullOrWhiteSpace(instr))
            {
                return instr;
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(instr));
        }

        /// <summary>
        /// Pulls the message that follows the script path out of PowerShell error text. It finds
        /// the first ".ps1", then the first "At line:1 char:1" after it, or failing that "+
        /// CategoryInfo", and returns the text between them. Example: "w.ps1 : Boom\r\n+
        /// CategoryInfo ..." gives "Boom". Input with no ".ps1" or no marker is returned unchanged.
        /// </summary>
        private static string ExtractFirstErrorFromSource(string inErrortext)
        {
            if (string.IsNullOrWhiteSpace(inErrortext))
            {
                return inErrortext;
            }
            int firstRunnerPos = inErrortext.IndexOf(".ps1");
            if (firstRunnerPos != -1)
            {
                int secRunnerPos = inErrortext.IndexOf("At line:1 char:1", firstRunnerPos);
                if (secRunnerPos == -1)
                {
                    secRunnerPos = inErrortext.IndexOf("+ CategoryInfo", firstRunnerPos);
                }
                if (secRunnerPos != -1)
                {
                    // Starting at firstRunnerPos + 5 skips ".ps1" and the one character after it;
                    // the trim then removes a leftover colon, spaces and line breaks at both ends.
                    return inErrortext.Substring(firstRunnerPos + 5, secRunnerPos - firstRunnerPos - 5).Trim(new char[] { '\r', '\n', ' ', ':' });
                }
            }
            return inErrortext;
        }

        /// <summary>
        /// Runs a custom PowerShell script through a wrapper script kept under ProgramData. The
        /// wrapper is written from Resource.CustomScript_Header on first use, then started with the
        /// source path and the JSON-serialized parameters. Standard output becomes OperationsText,
        /// standard error FullErrorText, and ErrorText its extracted first message. Setup failures
        /// and run exceptions come back in the result's error fields instead of being thrown.
        /// </summary>
        public RunCustomPSResults RunCustomPSProcess(string srcFile, object passedParamaters)
        {
            PolicyManagerWindowsService.GetLog().Trace("RunCustomPSProcess>>");
            string runnerPath = string.Empty;
            string cmdRunner = string.Empty;
            // The base folder comes from the ProgramData environment variable; if that is missing
            // or blank, no wrapper path is set and the early return below is taken.
            string programFilesPath = Environment.GetEnvironmentVariable("ProgramData");
            if (!string.IsNullOrWhiteSpace(programFilesPath))
            {
                // The folder path is built by RelativePathFormat from the two names.
                // CreateDirectory does nothing when the folder exists, and its failures are
                // ignored because the existence check below decides the outcome.
                string psFolderLocation = Path.Combine(programFilesPath, string.Format(RelativePathFormat, "AdminAssistant", "CustomScripts"));
                try
                {
                    Directory.CreateDirectory(psFolderLocation);
                }
                catch
                {
                }

                runnerPath = @"CustomScriptWrapper.ps1";
                cmdRunner = psFolderLocation + "\\" + runnerPath;
                // An existing wrapper is never overwritten, so a changed
                // Resource.CustomScript_Header only reaches folders without the file. New files
                // are written as UTF-16 through Encoding.Unicode.
                if (!File.Exists(cmdRunner))
                {
                    try
                    {
                        string cmdText = Resource.CustomScript_Header;
                        File.WriteAllText(cmdRunner, cmdText, Encoding.Unicode);
                    }

                    catch (Exception)
                    {
                    }
                }
            }

            // Reached when ProgramData is unset or the wrapper could not be written; the caller
            // gets only ErrorText.
            if (string.IsNullOrWhiteSpace(cmdRunner) || !File.Exists(cmdRunner))
            {
                return new RunCustomPSResults()
                {
                    ErrorText = "Script file generation failed.",
                };
            }

            RunCustomPSResults res = new RunCustomPSResults();
            try
            {
                // Null parameters become an empty string, which QuoteDataCmdLine returns
                // unchanged, so -passedParams receives "".
                var passedParametersStr = passedParamaters != null ? JsonConvert.SerializeObject(passedParamaters) : string.Empty;
                PolicyManagerWindowsService.GetLog().Trace("passedParameters: " + passedParametersStr);

                string cmdRunnerQuoted = QuoteCmdLine(cmdRunner);
                string srcFileQuoted = QuoteCmdLine(srcFile);
                string passedParametersQuoted = QuoteDataCmdLine(passedParametersStr);


                // The wrapper's arguments are the base64 parameters and the quote-doubled source
                // path, each in double quotes. Example: srcFile C:\x.ps1 with parameters {} gives
                // -passedParams "e30=" -srcFile "C:\x.ps1".
                string subRunnerParameters = "-passedParams \"" + passedParametersQuoted + "\" -srcFile \"" + srcFileQuoted + "\" ";

                // With -File, the arguments after the wrapper path go to the wrapper script
                // itself.
                string wrapperParameters = "-WindowStyle Hidden -Nologo -File \"" + cmdRunnerQuoted + "\" " + subRunnerParameters;

                PolicyManagerWindowsService.GetLog().Trace("paramStr: " + wrapperParameters);

                using (Process proc = new Process())
                {
                    proc.StartInfo = new ProcessStartInfo("powershell.exe", wrapperParameters);
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.ErrorDialog = false;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.RedirectStandardInput = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.Start();

                    // Both streams are read before the wait starts, so neither pipe can fill up
                    // and block the script while this thread waits.
                    Task<string> outputTask = proc.StandardOutput.ReadToEndAsync();
                    Task<string> errorTask = proc.StandardError.ReadToEndAsync();
                    // The wait is capped at one day (86,400,000 ms). On timeout the thrown
                    // exception is caught below, so the caller sees it in ErrorText and
                    // FullErrorText.
                    bool exited = proc.WaitForExit(1 * 24 * 60 * 60 * 1000);

                    if (!exited)
                    {
                        throw new Exception("Script execution stopped. Timout occurs.");
                    }
                    else
                    {
                        res.OperationsText = outputTask.Result;
                        string errorText = errorTask.Result;
                        res.FullErrorText = errorText;
                        // ErrorText holds the short message from ExtractFirstErrorFromSource and
                        // FullErrorText the untouched stderr; both are empty strings when the
                        // script wrote nothing to stderr.
                        res.ErrorText = ExtractFirstErrorFromSource(errorText);
                        PolicyManagerWindowsService.GetLog().Trace("OperationsText: " + res.OperationsText);
                        PolicyManagerWindowsService.GetLog().Trace("ErrorText: " + errorText);

                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace("RunCustomPSProcess<<", ex);
                // Both error fields get the full exception text, while OperationsText keeps its
                // initial value when the failure came before the output was collected.
                res.ErrorText = ex.ToString();
                res.FullErrorText = ex.ToString();
            }

            PolicyManagerWindowsService.GetLog().Trace("RunCustomPSProcess<<");
            return res;
        }

        /// <summary>
        /// Both bounds are parsed with the current culture; text without an offset is read as local
        /// time and converted to UTC before the query. Parse failures are not caught here and reach
        /// the caller.
        /// </summary>
        public List<RunHistoryRecord> GetRunHistoryRecordsRange(string from, string to)
        {
            return _dbManager.GetRunHistoryRecordsRange(DateTime.Parse(from).ToUniversalTime(), DateTime.Parse(to).ToUniversalTime());
        }

        /// <summary>
        /// Converts the bounds as GetRunHistoryRecordsRange does and passes them, with the target
        /// connection string and table, to _dbManager.ArchiveChangeHistoryRange, returning its
        /// integer result. Failures, date parse errors included, are traced and then thrown on to
        /// the caller.
        /// </summary>
        public int ArchiveChangeHistoryRange(string from, string to, string connectionStringTarget, string tableTarget)
        {
            PolicyManagerWindowsService.GetLog().Trace("ArchiveChangeHistoryRange>>");
            int res = 0;
            try
            {
                res = _dbManager.ArchiveChangeHistoryRange(DateTime.Parse(from).ToUniversalTime(), DateTime.Parse(to).ToUniversalTime(), connectionStringTarget, tableTarget);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ArchiveChangeHistoryRange host>>");
                throw ex;
            }

            PolicyManagerWindowsService.GetLog().Trace("ArchiveChangeHistoryRange<<");
            return res;
        }

        /// <summary>
        /// Lazily yields consecutive pairs covering start to end in steps of dayChunkSize days.
        /// Each pair ends where the next begins, and the last ends exactly at end. Example: day 1
        /// to day 10 with size 4 gives 1–5, 5–9 and 9–10. When start is not before end, the single
        /// pair (start, end) comes out. A positive dayChunkSize is needed for the loop to move
        /// forward.
        /// </summary>
        public static IEnumerable<Tuple<DateTime, DateTime>> SplitDateRange(DateTime start, DateTime end, int dayChunkSize)
        {
            DateTime chunkEnd;
            while ((chunkEnd = start.AddDays(dayChunkSize)) < end)
            {
                yield return Tuple.Create(start, chunkEnd);
                start = chunkEnd;
            }
            yield return Tuple.Create(start, end);
        }

        /// <summary>
        /// Passes each given date, converted to UTC, to _dbManager.DeleteReportRecords with its
        /// type name: the first with "HTML" and the second with "CSV". A null date skips that type,
        /// so two nulls do nothing.
        /// </summary>
        public void DeleteReportsRecords(DateTime? htmlCleanupDate, DateTime? csvCleanupDate)
        {
            if (htmlCleanupDate.HasValue)
            {
                this._dbManager.DeleteReportRecords(htmlCleanupDate.Value.ToUniversalTime(), "HTML");
            }
            if (csvCleanupDate.HasValue)
            {
                this._dbManager.DeleteReportRecords(csvCleanupDate.Value.ToUniversalTime(), "CSV");
            }
        }
    }
}
