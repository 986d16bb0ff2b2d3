/*
 * Builds SQLite SELECT statements for user searches and service-usage summaries, writing the SQL
 * text and any parameters into a SQLiteCommand the caller supplies. Each search method turns the
 * fields of an SAQueryInfo into projection pieces, joins and WHERE conditions, then assembles them
 * into one statement ending in a LIMIT. Before a column is referenced, it is checked against a
 * table-to-column map from BuildColumnsMap, and a missing table or column throws
 * InvalidOperationException. Multi-valued columns such as licenses are matched through
 * MakeMvStringCondition using that column's separator. Callers build the map first, pass it to
 * every builder call, and run the command afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.DB.ServiceAdoption
{
    /// <summary>
    /// The SQL 'engine' that can translate a SAQueryInfo to raw queries accounting for schema,
    /// schema past compatibility and queried fields.
    /// 
    /// <para>
    /// In order to avoid repeated logic in the callers and make the transition from MSSQL to 
    /// SQLite (or any other kind of relational database) much more easier, all the SQL 'versioning' magic 
    /// is handled in this class.
    /// </para>
    /// 
    /// <para>
    /// Some sqlite extension columns, such are those used in column extensions mode (previously MV columns)
    /// may need an extra column specifying a separator for Multiple Value components.
    /// On those cases an entry for the columns-by-table dictionary has to be made.
    /// </para>
    /// </summary>
    internal sealed class QueryBuilder
    {
        /// <summary>
        /// Key for the officeUsage join in SaSearchUsers' join dictionary, so that the several
        /// filters needing the usage table add the "LEFT JOIN officeUsage u" clause only once.
        /// </summary>
        private const string UsageJoin = "Usage";

        /// <summary>
        /// Writes an unfiltered select of every userInfo row, with no flag condition and no LIMIT;
        /// the usage data column and its join are added only when includeUsage is true.
        /// </summary>
        internal void SaSelectAll(System.Data.SQLite.SQLiteCommand command, bool includeUsage)
        {
            // The alias u must match the alias used in the optional usageData projection below,
            // otherwise the column reference fails.
            var usageJoin = includeUsage ? "LEFT JOIN officeUsage u on u.'guid' = ui.'officeGuid'" : "";
            command.CommandText = $@"
SELECT
    ui.'guid',
    ui.'officeGuid',
    ui.'tag',
    ui.'flag',
    ui.'data'  as 'userInfoData'
    {(includeUsage ? ",u.'data' as 'usageData'" : "")}
FROM userInfo ui
{usageJoin}
";
        }

        /// <summary>
        /// Composes a filtered userInfo search from the query: each set field appends one
        /// parenthesized condition, all of them are joined with AND, and the result is capped by a
        /// LIMIT. Columns are validated against the map before use, so an unknown column throws
        /// InvalidOperationException instead of producing SQL. Only the createdAt cutoff is bound
        /// as a parameter; the other values are embedded in the text.
        /// </summary>
        internal void SaSearchUsers(System.Data.SQLite.SQLiteCommand command, SAQueryInfo query, bool includeUsage, Dictionary<string, Dictionary<string, SearchColumn>> columns)
        {
            var projection = new List<string>();
            // Joins are keyed so a shared join is added once; keys compare case-insensitively.
            var joins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var conditions = new List<string>();
            var parameters = new List<System.Data.SQLite.SQLiteParameter>();

            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                // Search on userInfo (always present)
                EnsureColumns(columns, "userInfo", "upn", "cn", "displayName");
                // Percent signs and both quote characters are removed before the term is embedded
                // between % wildcards, so the term is always matched as a substring; for example
                // "o'neil%" becomes "oneil" and matches "Joe Oneil".
                var searchTerms = query.Search.Replace("%", "").Replace("'", "").Replace("\"", "");
                conditions.Add(string.Format("(ui.upn LIKE '%{0}%' OR ui.cn LIKE '%{0}%' OR ui.displayName LIKE '%{0}%')", searchTerms));
            }

            // MaxResults below zero means effectively unlimited and zero falls back to 100; for
            // example 50 produces " LIMIT 50" and -1 produces " LIMIT 2147483647".
            var searchMax = query.MaxResults;
            if (searchMax < 0) searchMax = Int32.MaxValue;
            else if (searchMax == 0) searchMax = 100;
            var searchMaxSQL = string.Format(" LIMIT {0}", searchMax);

            // Period counts days back from now; any Period of zero or more applies the filter, so
            // Period 0 keeps accounts created before the current moment and Period 30 keeps those
            // created over 30 days ago. Rows with no createdAt always pass.
            if (query.Period >= 0)
            {
                EnsureColumns(columns, "userInfo", "createdAt");
                // Search accounts created before a specific date
                var sqlParam = "@p" + parameters.Count;
                // The placeholder name is derived from the current parameter count, so it stays
                // unique if more parameters are added before this one.
                conditions.Add("(ui.'createdAt' IS NULL OR ui.'createdAt' < " + sqlParam + ")");
                parameters.Add(new System.Data.SQLite.SQLiteParameter(sqlParam, SQLiteUtils.DateTimeSQLite(DateTime.UtcNow.AddDays(-1 * query.Period))));
            }

            // Filter by guid(s) sent in
            if (query.FilterByGuids != null && query.FilterByGuids.Length > 0)
            {
                // One guid gives an equality test and several give an IN list; each guid is
                // written as an x'' blob literal from SQLiteUtils.GuidSQLite.
                if (query.FilterByGuids.Length == 1)
                    conditions.Add("(ui.guid = x'" + SQLiteUtils.GuidSQLite(query.FilterByGuids[0]) + "')");
                else conditions.Add("(ui.guid IN (" + String.Join(",", query.FilterByGuids.Select(a => { return "x'" + SQLiteUtils.GuidSQLite(a) + "'"; })) + "))");
            }
            else if (query.FilterByOfficeGuids != null && query.FilterByOfficeGuids.Length > 0)
            {
                if (query.FilterByOfficeGuids.Length == 1)
                    conditions.Add("(ui.officeGuid = x'" + SQLiteUtils.GuidSQLite(query.FilterByOfficeGuids[0]) + "')");
                else conditions.Add("(ui.officeGuid IN (" + String.Join(",", query.FilterByOfficeGuids.Select(a => { return "x'" + SQLiteUtils.GuidSQLite(a) + "'"; })) + "))");
            }

            // Actively used filter
            if (query.ShowActive > 0)
            {
                // ShowActive 1 keeps users with at least one last-used date, any other positive
                // value keeps users with none at all, and 0 or below adds no filter. The
                // officeUsage join is registered because these conditions read u.
                EnsureColumns(columns, "officeUsage", "EOLL", "SkypeLL", "OneLL", "ShareLL", "YammerLL", "TeamsLL");
                if (query.ShowActive == 1)
                    conditions.Add("(u.EOLL IS NOT NULL OR u.SkypeLL IS NOT NULL OR u.OneLL IS NOT NULL OR u.ShareLL IS NOT NULL OR u.YammerLL IS NOT NULL OR u.TeamsLL IS NOT NULL)");
                else conditions.Add("(u.EOLL IS NULL AND u.SkypeLL IS NULL AND u.OneLL IS NULL AND u.ShareLL IS NULL AND u.YammerLL IS NULL AND u.TeamsLL IS NULL)");
                if (!joins.ContainsKey(UsageJoin))
                    joins.Add(UsageJoin, "LEFT JOIN officeUsage u ON u.'guid' = ui.'officeGuid'");
            }

            // State filter
            if (query.UserState != 0)
            {
                // 0 - All
                // 1 - Enabled
                // 2 - Disabled
                switch (query.UserState)
                {
                    // Bit 2 of useraccountcontrol is the account-disabled flag of Active
                    // Directory's userAccountControl; for example a value of 514 has that bit set
                    // and counts as disabled, 512 does not.
                    case 1: // Enabled
                        {
                            EnsureColumns(columns, "userInfo", "useraccountcontrol");
                            conditions.Add("(NOT ((ui.useraccountcontrol & 2) = 2))");
                        }
                        break;
                    case 2: // Disabled
                        {
                            EnsureColumns(columns, "userInfo", "useraccountcontrol");
                            conditions.Add("((ui.useraccountcontrol & 2) = 2)");
                        }
                        break;
                    default:
                        break;
                }
            }

            // Only quotes are removed here, not percent signs, so callers can pass their own
            // wildcards; "Sales%" matches "Sales EMEA", while plain "Sales" needs an exact match
            // under LIKE.
            if (!string.IsNullOrWhiteSpace(query.Department))
            {
                EnsureColumns(columns, "userInfo", "department");
                var searchTerms = query.Department.Replace("'", "").Replace("\"", "");
                conditions.Add($"(ui.department LIKE '{searchTerms}')");
            }

            if (!string.IsNullOrWhiteSpace(query.Office))
            {
                EnsureColumns(columns, "userInfo", "office");
                var searchTerms = query.Office.Replace("'", "").Replace("\"", "");
                conditions.Add($"(ui.office LIKE '{searchTerms}')");
            }

            // Each map entry filters the userInfo column named by its key with a LIKE on its
            // value; entries with blank values are skipped.
            if (query.ExtensionAttributesMap != null && query.ExtensionAttributesMap.Count > 0)
            {
                foreach (var kvi in query.ExtensionAttributesMap)
                {
                    if (string.IsNullOrWhiteSpace(kvi.Value)) continue;
                    // The key is embedded as a column name, so it must exist in the userInfo map
                    // or InvalidOperationException is thrown.
                    EnsureColumns(columns, "userInfo", kvi.Key);
                    conditions.Add($"(ui.{kvi.Key} LIKE '{kvi.Value.Replace("'", "").Replace("\"", "")}')");
                }
            }

            // Licensed filter
            if (query.ShowLicensed == 0)
            {
                // Here ShowLicensed 0 keeps users with a non-empty licenses value and 1 keeps
                // users without one; any other value adds no license filter.
                EnsureColumns(columns, "userInfo", "licenses");
                conditions.Add("(ifnull(ui.licenses, '') <> '')");
            }
            else if (query.ShowLicensed == 1)
            {
                EnsureColumns(columns, "userInfo", "licenses");
                conditions.Add("(ifnull(ui.licenses, '') = '')");
            }

            if (!string.IsNullOrWhiteSpace(query.ManagerUpn))
            {
                EnsureColumns(columns, "userInfo", "managerUpn", "managerCn", "managerDisplayName");
                var searchTerms = query.ManagerUpn.Replace("%", "").Replace("'", "").Replace("\"", "");
                conditions.Add($"(ui.managerUpn LIKE '%{searchTerms}%' OR ui.managerCn LIKE '%{searchTerms}%' OR ui.managerDisplayName LIKE '%{searchTerms}%')");
            }

            // Service filter
            if (query.UseServiceFilter == 1)
            {
                // Every comma-separated license must be present (the terms are ANDed), each tested
                // as a whole element of the multi-valued licenses column.
                if (!string.IsNullOrWhiteSpace(query.ServiceFilterLicense))
                {
                    EnsureColumns(columns, "userInfo", "licenses");
                    var serviceFilterLicenses = query.ServiceFilterLicense.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (serviceFilterLicenses.Length > 0)
                        conditions.Add($"({string.Join(" AND ", serviceFilterLicenses.Select(a => MakeMvStringCondition(columns, "userInfo", "licenses", "ui.licenses", a)))})");
                }

                // Activation Filter
                if (query.ServiceFilterActivation == 1)
                {
                    // Activation 1 keeps users whose activation counts add up to zero, with
                    // missing counts treated as 0, so users without a usage row also match.
                    EnsureColumns(columns, "officeUsage", "windowsAct", "macAct", "windows10Mob", "ios", "Android");
                    conditions.Add("((ifnull(u.windowsAct, 0) + ifnull(u.macAct, 0) + ifnull(u.windows10Mob, 0) + ifnull(u.ios, 0) + ifnull(u.Android, 0)) = 0)");
                    if (!joins.ContainsKey(UsageJoin))
                        joins.Add(UsageJoin, "LEFT JOIN officeUsage u ON u.'guid' = ui.'officeGuid'");
                }
                else if (query.ServiceFilterActivation == 2)
                {
                    // Activation 2 sums the raw columns; if any of them is NULL, including when no
                    // usage row joined, the sum is NULL and the row fails the test.
                    EnsureColumns(columns, "officeUsage", "windowsAct", "macAct", "windows10Mob", "ios", "Android");
                    conditions.Add("((u.windowsAct + u.macAct + u.windows10Mob + u.ios + u.Android) > 0)");
                    if (!joins.ContainsKey(UsageJoin))
                        joins.Add(UsageJoin, "LEFT JOIN officeUsage u ON u.'guid' = ui.'officeGuid'");
                }

                // The per-service last-used filters apply only when at least one service filter is
                // set, and then only when DaysNotUsed yields a cutoff date.
                if (query.ServiceFilterExchange > 0 || query.ServiceFilterSkype > 0 || query.ServiceFilterOneDrive > 0 ||
                query.ServiceFilterSharepoint > 0 || query.ServiceFilterYammer > 0 || query.ServiceFilterTeams > 0)
                {
                    // DaysNotUsed of zero or less gives no cutoff, and then no per-service
                    // condition is added; for example 30 sets the cutoff to 30 days before now
                    // (UTC).
                    var dt = query.DaysNotUsed <= 0 ? default(DateTime?) : DateTime.UtcNow.AddDays(-1 * query.DaysNotUsed);
                    // Records whether any per-service condition was added, so the usage join is
                    // registered only when a condition reads u.
                    var dhappend = false;

                    if (dt.HasValue)
                    {
                        // For each service, 1 keeps users who never used it or last used it before
                        // the cutoff, and 2 keeps users who used it after the cutoff; other values
                        // leave that service unfiltered.
                        if (query.ServiceFilterExchange == 1)
                        {
                            EnsureColumns(columns, "officeUsage", "EOLL");
                            // The cutoff is formatted by SQLiteUtils.DateTimeSQLite and compared
                            // as a literal against the stored last-used value.
                            conditions.Add($"(u.EOLL IS NULL OR u.EOLL < '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        else if (query.ServiceFilterExchange == 2)
                        {
                            EnsureColumns(columns, "officeUsage", "EOLL");
                            conditions.Add($"(u.EOLL > '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        if (query.ServiceFilterSkype == 1)
                        {
                            EnsureColumns(columns, "officeUsage", "SkypeLL");
                            conditions.Add($"(u.SkypeLL IS NULL OR u.SkypeLL < '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        else if (query.ServiceFilterSkype == 2)
                        {
                            EnsureColumns(columns, "officeUsage", "SkypeLL");
                            conditions.Add($"(u.SkypeLL > '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        if (query.ServiceFilterSharepoint == 1)
                        {
                            EnsureColumns(columns, "officeUsage", "ShareLL");
                            conditions.Add($"(u.ShareLL IS NULL OR u.ShareLL < '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        else if (query.ServiceFilterSharepoint == 2)
                        {
                            EnsureColumns(columns, "officeUsage", "ShareLL");
                            conditions.Add($"(u.ShareLL > '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        if (query.ServiceFilterOneDrive == 1)
                        {
                            EnsureColumns(columns, "officeUsage", "OneLL");
                            conditions.Add($"(u.OneLL IS NULL OR u.OneLL < '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        else if (query.ServiceFilterOneDrive == 2)
                        {
                            EnsureColumns(columns, "officeUsage", "OneLL");
                            conditions.Add($"(u.OneLL > '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        if (query.ServiceFilterYammer == 1)
                        {
                            EnsureColumns(columns, "officeUsage", "YammerLL");
                            conditions.Add($"(u.YammerLL IS NULL OR u.YammerLL < '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        else if (query.ServiceFilterYammer == 2)
                        {
                            EnsureColumns(columns, "officeUsage", "YammerLL");
                            conditions.Add($"(u.YammerLL > '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        if (query.ServiceFilterTeams == 1)
                        {
                            EnsureColumns(columns, "officeUsage", "TeamsLL");
                            conditions.Add($"(u.TeamsLL IS NULL OR u.TeamsLL < '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                        else if (query.ServiceFilterTeams == 2)
                        {
                            EnsureColumns(columns, "officeUsage", "TeamsLL");
                            conditions.Add($"(u.TeamsLL > '{SQLiteUtils.DateTimeSQLite(dt.Value)}')");
                            dhappend = true;
                        }
                    }
                    if (dhappend)
                    {
                        if (!joins.ContainsKey(UsageJoin))
                            joins.Add(UsageJoin, "LEFT JOIN officeUsage u ON u.'guid' = ui.'officeGuid'");
                    }
                }
            }

            // InactiveServices between 1 and 6 asks for users inactive in at least that many of
            // the six services; values outside that range add nothing.
            if (query.InactiveServices > 0 && query.InactiveServices <= 6)
            {
                // Without a positive DaysNotUsed there is no cutoff, so neither the extra columns
                // nor the condition are added.
                var d = query.DaysNotUsed <= 0 ? default(DateTime?) : DateTime.UtcNow.AddDays(-1 * query.DaysNotUsed);
                if (d.HasValue)
                {
                    EnsureColumns(columns, "officeUsage", "EOLL", "SkypeLL", "ShareLL", "OneLL", "YammerLL", "TeamsLL");
                    var ds = SQLiteUtils.DateTimeSQLite(d.Value);
                    if (!joins.ContainsKey(UsageJoin))
                        joins.Add(UsageJoin, "LEFT JOIN officeUsage u ON u.'guid' = ui.'officeGuid'");
                    // Each CASE yields 1 when the service was never used or last used on or before
                    // the cutoff, and exposes it as a named output column.
                    projection.Add($"CASE WHEN u.EOLL IS NULL OR u.EOLL <= '{ds}' THEN 1 ELSE 0 END as 'ExchInactive'");
                    projection.Add($"CASE WHEN u.SkypeLL IS NULL OR u.SkypeLL <= '{ds}' THEN 1 ELSE 0 END as 'SkypeInactive'");
                    projection.Add($"CASE WHEN u.ShareLL IS NULL OR u.ShareLL <= '{ds}' THEN 1 ELSE 0 END as 'SPInactive'");
                    projection.Add($"CASE WHEN u.OneLL IS NULL OR u.OneLL <= '{ds}' THEN 1 ELSE 0 END as 'OneDrvInactive'");
                    projection.Add($"CASE WHEN u.YammerLL IS NULL OR u.YammerLL <= '{ds}' THEN 1 ELSE 0 END as 'YammerInactive'");
                    projection.Add($"CASE WHEN u.TeamsLL IS NULL OR u.TeamsLL <= '{ds}' THEN 1 ELSE 0 END as 'TeamsInactive'");
                    // The condition sums the CASE aliases from the projection; with
                    // InactiveServices 2, a user with only Exchange and Teams dates missing scores
                    // 2 and is kept.
                    conditions.Add($"((ExchInactive + SkypeInactive + SPInactive + OneDrvInactive + YammerInactive + TeamsInactive) >= {query.InactiveServices})");
                }
            }

            if (includeUsage)
            {
                // Uses the same u alias as the usage filters, and the join key check prevents a
                // second join when a filter already added it.
                projection.Add("u.'data' as 'usageData'");
                if (!joins.ContainsKey(UsageJoin))
                    joins.Add(UsageJoin, "LEFT JOIN officeUsage u ON u.'guid' = ui.'officeGuid'");
            }

            #region Filter by admin units
            if (!string.IsNullOrWhiteSpace(query.AdminUnit))
            {
                // Admin units arrive as a comma-separated list; entries are trimmed and those that
                // do not parse as guids are dropped without error.
                var adminUnitsStr = query.AdminUnit.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var adminUnits = from au in adminUnitsStr where au != null select au.Trim();
                var adminUnitsGuids = new List<Guid>();
                foreach (var au in adminUnits)
                {
                    if (Guid.TryParse(au, out Guid auGuid))
                    {
                        adminUnitsGuids.Add(auGuid);
                    }
                }
                if (adminUnitsGuids.Count > 0)
                {
                    // NOTE: Empty GUID is interpreted as wildcard (*)
                    if (!adminUnitsGuids.Any(a => a == Guid.Empty))
                    {
                        // Reached only when every parsed guid is non-empty, since an empty guid
                        // means all units and skips the filter entirely. The "_" key is used only
                        // here, so the dictionary Add cannot collide.
                        joins.Add("_", "INNER JOIN userByAdminUnit au ON au.'user' = ui.'guid'");
                        if (adminUnitsGuids.Count == 1)
                        {
                            conditions.Add("(au.adminUnit = x'" + SQLiteUtils.GuidSQLite(adminUnitsGuids[0]) + "')");
                        }
                        else
                        {
                            conditions.Add("(au.adminUnit IN (" + string.Join(",", adminUnitsGuids.Select(a => "x'" + SQLiteUtils.GuidSQLite(a) + "'")) + "))");
                        }
                    }
                }
            }
            #endregion

            // The flag condition is always present, so the WHERE keyword is always emitted and the
            // AdditionalSQLFilter appended with a leading AND always follows existing conditions.
            conditions.Add("(ui.'flag' = 1)");

            // The comma before the extra projection appears only when there is one, and joins are
            // emitted in insertion order. AdditionalSQLFilter is appended verbatim inside
            // parentheses, then the LIMIT clause.
            command.CommandText = $@"
SELECT
    ui.'guid',
    ui.'officeGuid',
    ui.'tag',
    ui.'flag',
    ui.'data'  as 'userInfoData'
    {(projection.Count > 0 ? "," : "")}
    {string.Join("\r\n,", projection)}
FROM userInfo ui
{string.Join("\r\n", joins.Values)}
{(conditions.Count > 0 ? "WHERE " : "")}
{string.Join(" AND \r\n", conditions)}
{(!string.IsNullOrWhiteSpace(query.AdditionalSQLFilter) ? "AND (" + query.AdditionalSQLFilter + ")" : "")}
{searchMaxSQL}
";

            // The complete statement is written to the trace log before the parameters are bound,
            // so the log shows placeholders rather than values.
            PolicyManagerWindowsService.GetLog().Trace("Final SQL: " + command.CommandText);
            foreach (var p in parameters)
            {
                command.Parameters.Add(p);
            }
        }

        /// <summary>
        /// Builds a single-row summary over flagged, licensed users: totals, per-service counts of
        /// users with any last-used date and with one after lastUsedDate, activation counts, and
        /// the collection times of the user, usage and activation data sets. Passing null ids
        /// summarizes all such users; otherwise the rows are narrowed to the given guids.
        /// </summary>
        internal void SaInformation(System.Data.SQLite.SQLiteCommand command, Dictionary<string, Dictionary<string, SearchColumn>> columns, DateTime lastUsedDate, Guid[] ids)
        {
            EnsureColumns(columns, "officeUsage", "EOLL", "SkypeLL", "OneLL", "ShareLL", "YammerLL", "TeamsLL", "windowsAct", "macAct", "windows10Mob", "ios", "Android");
            EnsureColumns(columns, "userInfo", "licenses");

            // Left null when no ids are given; interpolating null into the text inserts nothing,
            // so the WHERE clause is unchanged.
            string idCondition = null;
            if (ids != null)
            {
                if (ids.Length == 1)
                {
                    idCondition = " AND ui.guid = x'" + SQLiteUtils.GuidSQLite(ids[0]) + "' ";
                }
                else
                {
                    idCondition = string.Format(" AND ui.guid IN ({0}) ",
                        string.Join(", ", ids.Select(a => "x'" + SQLiteUtils.GuidSQLite(a) + "'")));
                }
            }

            command.CommandText = $@"
SELECT
    count(*) as 'Total'
    , (SELECT successCollectedAt FROM collectionInfo WHERE name = '{Common.CollectionType.UserInfo}' LIMIT 1) as 'collectedAt'
    , count(case when u.'EOLL' is not null then 1 else null end) as 'ExchTotal'
    , count(case when u.'EOLL' is not null and u.'EOLL' > datetime(@p0) then 1 else NULL end) as 'ExchActive'
    , count(case when u.'SkypeLL' is not null then 1 else null end) as 'SkypeTotal'
    , count(case when u.'SkypeLL' is not null and u.'SkypeLL' > datetime(@p0) then 1 else NULL end) as 'SkypeActive'
    , count(case when u.'ShareLL' is not null then 1 else null end) as 'SPTotal'
    , count(case when u.'ShareLL' is not null and u.'ShareLL' > datetime(@p0) then 1 else NULL end) as 'SPActive'
    , count(case when u.'OneLL' is not null then 1 else null end) as 'OneDriveTotal'
    , count(case when u.'OneLL' is not null and u.'OneLL' > datetime(@p0) then 1 else NULL end) as 'OneDriveActive'
    , count(case when u.'TeamsLL' is not null then 1 else null end) as 'TeamsTotal'
    , count(case when u.'TeamsLL' is not null and u.'TeamsLL' > datetime(@p0) then 1 else NULL end) as 'TeamsActive'
    , count(case when u.'YammerLL' is not null then 1 else null end) as 'YammerTotal'
    , count(case when u.'YammerLL' is not null and u.'YammerLL' > datetime(@p0) then 1 else NULL end) as 'YammerActive'
    , (SELECT successCollectedAt FROM collectionInfo WHERE name = '{Common.CollectionType.ServiceUsage}' LIMIT 1) as 'usageCollectedAt'
    
    , count(case when ((ifnull(u.windowsAct, 0) + ifnull(u.macAct, 0) + ifnull(u.windows10Mob, 0) + ifnull(u.ios, 0) + ifnull(u.android, 0) ) = 0) then 1 else NULL end) as 'NotActivated'
    , count(case when ((ifnull(u.windowsAct, 0) + ifnull(u.macAct, 0) + ifnull(u.windows10Mob, 0) + ifnull(u.ios, 0) + ifnull(u.android, 0) ) > 0) then 1 else NULL end) as 'Activated'
    , (SELECT successCollectedAt FROM collectionInfo WHERE name = '{Common.CollectionType.ProPlus}' LIMIT 1) as 'activationsCollectedAt'
FROM userInfo ui
LEFT JOIN officeUsage u on ui.officeGuid = u.guid
WHERE ui.flag = 1 AND ifnull(ui.licenses, '') <> ''
{idCondition}
";
            // Every Active count compares against datetime(@p0), so all of them share this single
            // bound value.
            command.Parameters.AddWithValue("@p0", lastUsedDate);
        }

        /// <summary>
        /// Same pattern as SaSearchUsers, but every row is joined to the model table named by
        /// modelTable (alias m) and modelData is projected. The join is INNER when
        /// ExistsInModelOnly is set, so users missing from the model are dropped, and LEFT
        /// otherwise. Joins are kept in a list, so each clause is added at most once by the code
        /// paths below.
        /// </summary>
        internal void LoSearchUsers(System.Data.SQLite.SQLiteCommand command, SAQueryInfo query, string modelTable, bool includeUsage, Dictionary<string, Dictionary<string, SearchColumn>> columns)
        {
            var projection = new List<string>();
            var joins = new List<string>();
            var conditions = new List<string>();
            var parameters = new List<System.Data.SQLite.SQLiteParameter>();

            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                // Search on userInfo (always present)
                EnsureColumns(columns, "userInfo", "upn", "cn", "displayName");
                var searchTerms = query.Search.Replace("%", "").Replace("'", "").Replace("\"", "");
                conditions.Add(string.Format("(ui.upn LIKE '%{0}%' OR ui.cn LIKE '%{0}%' OR ui.displayName LIKE '%{0}%')", searchTerms));
            }

            var searchMax = query.MaxResults;
            if (searchMax < 0) searchMax = Int32.MaxValue;
            else if (searchMax == 0) searchMax = 100;
            var searchMaxSQL = string.Format(" LIMIT {0}", searchMax);

            // Accounts created before a specific date
            if (query.Period > 0)
            {
                EnsureColumns(columns, "userInfo", "createdAt");
                var sqlParam = "@p" + parameters.Count;
                conditions.Add("(ui.'createdAt' IS NULL OR ui.'createdAt' < " + sqlParam + ")");
                parameters.Add(new System.Data.SQLite.SQLiteParameter(sqlParam, SQLiteUtils.DateTimeSQLite(DateTime.UtcNow.AddDays(-1 * query.Period))));
            }

            // Filtered by userstate
            if (query.UserState != 0)
            {
                // 0 - All
                // 1 - Enabled
                // 2 - Disabled
                // 3 - Inactive
                switch (query.UserState)
                {
                    case 1: // Enabled
                        {
                            EnsureColumns(columns, "userInfo", "useraccountcontrol");
                            conditions.Add("(NOT ((ui.useraccountcontrol & 2) = 2))");
                        }
                        break;
                    case 2: // Disabled
                        {
                            EnsureColumns(columns, "userInfo", "useraccountcontrol");
                            conditions.Add("((ui.useraccountcontrol & 2) = 2)");
                        }
                        break;
                    case 3: // Inactive
                        {
                            // Model columns are validated under the "model" key of the map,
                            // whatever table name modelTable holds.
                            EnsureColumns(columns, "model", "inactive");
                            conditions.Add("(m.inactive = 1)");
                        }
                        break;
                    default:
                        break;
                }
            }

            // By user status
            if (query.UserStatus != 0 && (query.UserStatus & (0x01 | 0x02 | 0x04 | 0x08 | 0x10 | 0x20 | 0x40 | 0x80)) != 255)
            {
                EnsureColumns(columns, "model", "excluded", "state");
                if ((query.UserStatus & 4) == 4)
                {
                    conditions.Add("(m.excluded = 1)");
                }
                else
                {
                    conditions.Add("(m.excluded = 0)");
                }

                if ((query.UserStatus & ~(4)) != 0)
                {
                    conditions.Add($"((m.state & {query.UserStatus}) <> 0)");
                }
            }

            // By source license
            if (!string.IsNullOrWhiteSpace(query.SourceLicenses))
            {
                EnsureColumns(columns, "userInfo", "licenses");
                var els = query.SourceLicenses.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (els.Length > 0)
                    conditions.Add($"({string.Join(" AND ", els.Select(a => MakeMvStringCondition(columns, "userInfo", "licenses", "ui.licenses", a)))})");
            }

            // By new user score
            if (query.ScoreMin != null || query.ScoreMax != null)
            {
                // The bounds are numbers and are written into the text; a missing score counts as
                // 0, so unscored users pass a lower bound of 0 or less.
                EnsureColumns(columns, "model", "score");

                // Is there a lower bound?
                if (query.ScoreMin != null) conditions.Add("(ifnull(m.score, 0) >= " + query.ScoreMin + ")");
                if (query.ScoreMax != null && query.ScoreMin != query.ScoreMax) conditions.Add("(ifnull(m.score, 0) <= " + query.ScoreMax + ")");
                
            }

            // By parent OU
            if (!string.IsNullOrWhiteSpace(query.ParentOU))
            {
                // The parent OU is matched with LIKE after removing quotes, so callers may include
                // % wildcards for a subtree match.
                EnsureColumns(columns, "userInfo", "parentCanonicalName");
                var searchTerms = query.ParentOU.Replace("'", "").Replace("\"", "");
                conditions.Add($"(ui.parentCanonicalName LIKE '{searchTerms}')");
            }

            // By ManagerUPN
            if (!string.IsNullOrWhiteSpace(query.ManagerUpn))
            {
                EnsureColumns(columns, "userInfo", "managerUpn", "managerCn", "managerDisplayName");
                var searchTerms = query.ManagerUpn.Replace("%", "").Replace("'", "").Replace("\"", "");
                conditions.Add($"(ui.managerUpn LIKE '%{searchTerms}%' OR ui.managerCn LIKE '%{searchTerms}%' OR ui.managerDisplayName LIKE '%{searchTerms}%')");
            }

            // By department
            if (!string.IsNullOrWhiteSpace(query.Department))
            {
                EnsureColumns(columns, "userInfo", "department");
                var searchTerms = query.Department.Replace("'", "").Replace("\"", "");
                conditions.Add($"(ui.department LIKE '{searchTerms}')");
            }

            // By office
            if (!string.IsNullOrWhiteSpace(query.Office))
            {
                EnsureColumns(columns, "userInfo", "office");
                var searchTerms = query.Office.Replace("'", "").Replace("\"", "");
                conditions.Add($"(ui.office LIKE '{searchTerms}')");
            }

            // Filter by guid(s) sent in
            if (query.FilterByGuids != null && query.FilterByGuids.Length > 0)
            {
                if (query.FilterByGuids.Length == 1)
                    conditions.Add("(ui.guid = x'" + SQLiteUtils.GuidSQLite(query.FilterByGuids[0]) + "')");
                else conditions.Add("(ui.guid IN (" + String.Join(",", query.FilterByGuids.Select(a => { return "x'" + SQLiteUtils.GuidSQLite(a) + "'"; })) + "))");
            }
            else if (query.FilterByOfficeGuids != null && query.FilterByOfficeGuids.Length > 0)
            {
                if (query.FilterByOfficeGuids.Length == 1)
                    conditions.Add("(ui.officeGuid = x'" + SQLiteUtils.GuidSQLite(query.FilterByOfficeGuids[0]) + "')");
                else conditions.Add("(ui.officeGuid IN (" + String.Join(",", query.FilterByOfficeGuids.Select(a => { return "x'" + SQLiteUtils.GuidSQLite(a) + "'"; })) + "))");
            }

            #region Filter by admin units
            if (!string.IsNullOrWhiteSpace(query.AdminUnit))
            {
                var adminUnitsStr = query.AdminUnit.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var adminUnits = from au in adminUnitsStr where au != null select au.Trim();
                var adminUnitsGuids = new List<Guid>();
                foreach (var au in adminUnits)
                {
                    if (Guid.TryParse(au, out Guid auGuid))
                    {
                        adminUnitsGuids.Add(auGuid);
                    }
                }
                if (adminUnitsGuids.Count > 0)
                {
                    // NOTE: Empty GUIDs is interpreted as wildcard (*)
                    if (!adminUnitsGuids.Any(a => a == Guid.Empty))
                    {
                        joins.Add("INNER JOIN userByAdminUnit au ON au.'user' = ui.'guid'");
                        if (adminUnitsGuids.Count == 1)
                        {
                            conditions.Add("(au.adminUnit = x'" + SQLiteUtils.GuidSQLite(adminUnitsGuids[0]) + "')");
                        }
                        else
                        {
                            conditions.Add("(au.adminUnit IN (" + string.Join(",", adminUnitsGuids.Select(a => "x'" + SQLiteUtils.GuidSQLite(a) + "'")) + "))");
                        }
                    }
                }
            }
            #endregion

            if (query.ExtensionAttributesMap != null && query.ExtensionAttributesMap.Count > 0)
            {
                foreach (var kvi in query.ExtensionAttributesMap)
                {
                    if (string.IsNullOrWhiteSpace(kvi.Value)) continue;
                    EnsureColumns(columns, "userInfo", kvi.Key);
                    conditions.Add($"(ui.{kvi.Key} LIKE '{kvi.Value.Replace("'", "").Replace("\"", "")}')");
                }
            }

            // Only ShowLicensed 1 filters here, keeping licensed users; other values add no
            // license condition.
            if (query.ShowLicensed == 1)
            {
                EnsureColumns(columns, "userInfo", "licenses");
                conditions.Add("(ifnull(ui.licenses, '') <> '')");
            }

            #region Trial Filter
            // Trial mode keeps users whose model row has trial set to 1; a missing value counts as
            // 0 and is excluded.
            if (query.TrialMode)
            {
                EnsureColumns(columns, "model", "trial");
                conditions.Add("(ifnull(m.trial, 0) = 1)");
            }
            #endregion

            if (includeUsage)
            {
                projection.Add("u.'data' as 'usageData'");
                // Added without a check because no other path in this method joins officeUsage.
                joins.Add("LEFT JOIN officeUsage u ON u.'guid' = ui.'officeGuid'");
            }

            conditions.Add("(ui.'flag' = 1)");

            // The model join is placed before the other joins so that conditions on m, and the
            // admin-unit join, follow it in the FROM clause.
            command.CommandText = $@"
SELECT
    ui.'guid',
    ui.'officeGuid',
    ui.'tag',
    ui.'flag',
    ui.'data' as 'userInfoData',
    m.'data' as 'modelData'
    {(projection.Count > 0 ? "," : "")}
    {string.Join("\r\n,", projection)}
FROM userInfo ui
{(query.ExistsInModelOnly ? "INNER" : "LEFT")} JOIN {modelTable} m ON m.'guid' = ui.'guid'
{string.Join("\r\n", joins)}
{(conditions.Count > 0 ? "WHERE " : "")}
{string.Join(" AND \r\n", conditions)}
{(!string.IsNullOrWhiteSpace(query.AdditionalSQLFilter) ? "AND (" + query.AdditionalSQLFilter + ")" : "")}
{searchMaxSQL}
";

            PolicyManagerWindowsService.GetLog().Trace("Final SQL: " + command.CommandText);
            foreach(var p in parameters)
            {
                command.Parameters.Add(p);
            }
        }

        /// <summary>
        /// Groups column descriptions by table; both the table and column lookups ignore case. A
        /// repeated column name within one table makes Dictionary.Add throw ArgumentException.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, SearchColumn>> BuildColumnsMap(IEnumerable<SearchColumn> columns)
        {
            var result = new Dictionary<string, Dictionary<string, SearchColumn>>(StringComparer.OrdinalIgnoreCase);
            foreach(var col in columns)
            {
                if(!result.TryGetValue(col.Table, out Dictionary<string, SearchColumn> colSet))
                {
                    result.Add(col.Table, colSet = new Dictionary<string, SearchColumn>(StringComparer.OrdinalIgnoreCase));
                }
                colSet.Add(col.Name, col);
            }
            return result;
        }

        /// <summary>
        /// Throws InvalidOperationException whose message is the missing table or column name; the
        /// separate first parameter means at least one column is always checked.
        /// </summary>
        private static void EnsureColumns(Dictionary<string, Dictionary<string, SearchColumn>> columnsByTable, string table, string first, params string[] others)
        {
            if (!columnsByTable.TryGetValue(table, out Dictionary<string, SearchColumn> columns)) throw new InvalidOperationException(table);
            if (!columns.ContainsKey(first)) throw new InvalidOperationException(first);
            if(others != null)
            {
                foreach(var column in others)
                {
                    if (!columns.ContainsKey(column)) throw new InvalidOperationException(column);
                }
            }
        }

        /// <summary>
        /// Builds a test matching value as one whole element of a separator-joined column, covering
        /// the four positions: only element, first, middle and last. With separator ";" and value
        /// "E3", it matches "E3", "E3;P1", "P1;E3;P2" and "P1;E3" but not "E35". The column must be
        /// marked multi-valued, else InvalidOperationException is thrown.
        /// </summary>
        private static string MakeMvStringCondition(Dictionary<string, Dictionary<string, SearchColumn>> columnsByTable, string table, string columnName, string columnAlias, string value)
        {
            if (!columnsByTable.TryGetValue(table, out Dictionary<string, SearchColumn> columns)) throw new InvalidOperationException(table);
            if (!columns.TryGetValue(columnName, out SearchColumn col)) throw new InvalidOperationException(columnName);
            if (!col.IsMultiValued) throw new InvalidOperationException(columnName);
            // A column without its own separator falls back to SearchColumnBuilder.Separator.
            var separator = col.MvSeparator ?? SearchColumnBuilder.Separator;
            // Single quotes are doubled, the SQL escape for a quote inside a string literal.
            value = value?.Replace("'", "''");
            return $"({columnAlias} = '{value}' OR {columnAlias} LIKE '{value}{separator}%' OR {columnAlias} LIKE '%{separator}{value}{separator}%' OR {columnAlias} LIKE '%{separator}{value}')";
        }
    }
}
