/*
 * Queries and deletes rows of the vaObjectsDb table in a SQLite file, where each row stores one
 * virtual attribute value (string, integer or blob) for one object and optionally one system. Each
 * public call opens its own connection and builds its SQL text by splicing quoted literals into a
 * WHERE clause; searches turn each row through ReadRawVa and AddToResult into a map from object id
 * to that object's values. Rows are kept only when their attribute id parses as a Guid found in
 * the caller's definitions, which supply name and type. Deletes are split into batches of at most
 * batchSize object ids, each committed on its own.
 */
namespace Cyverex.PolicyManager.DB.Va
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.Linq;

    using Cyverex.PolicyManager.Common;

    #endregion Using Directives

    internal sealed class VaDb
    {
        #region Private Fields

        /// <summary>
        /// Largest number of object ids placed in one DELETE statement; the constructor requires it
        /// to be above zero.
        /// </summary>
        private readonly int batchSize;

        /// <summary>
        /// Used as the Data Source of every connection.
        /// </summary>
        private readonly string name;

        #endregion Private Fields

        #region Internal Constructors

        internal VaDb(string name, int batchSize)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (batchSize <= 0)
            {
                throw new ArgumentException("batchSize");
            }

            this.name = name;
            this.batchSize = batchSize;
        }

        #endregion Internal Constructors

        #region Internal Methods

        /// <summary>
        /// Finds rows of one attribute whose value matches: substring match for strings, equality
        /// for integers, users and blobs, optionally limited to one system. Matches are grouped by
        /// object id compared case-insensitively, so "ABC" and "abc" share one list.
        /// </summary>
        internal Dictionary<string, List<VaData>> SearchAll(Dictionary<Guid, VirtualAttribute> vaDefs, string attributeId, VaTypeEnum vaType, object value, VaSystemEnum? targetSystem)
        {
            Dictionary<string, List<VaData>> results = new Dictionary<string, List<VaData>>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection connection = this.GetConnecttion())
            {
                connection.Open();
                using (var command = new SQLiteCommand(connection))
                {
                    VaSearchValue(command, attributeId, vaType, value, targetSystem);

                    using (var reader = command.ExecuteReader())
                    {
                        foreach (DbDataRecord record in reader)
                        {
                            VaDataRaw vaRow = ReadRawVa(record);
                            AddToResult(vaDefs, vaRow, results);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Removes all listed attributes from the listed objects. The attribute list goes into
        /// every statement while object ids are split by EnumerateBatch: with 250 ids and a batch
        /// size of 100, three DELETEs run with 100, 100 and 50 ids. Each batch commits before the
        /// next starts, so a failure leaves earlier batches deleted. With no object ids no
        /// statement runs.
        /// </summary>
        internal void ClearAttributeForObjects(IEnumerable<string> objectIds, IEnumerable<string> attributeIds)
        {
            using (SQLiteConnection connection = this.GetConnecttion())
            {
                connection.Open();
                string sql = @"
DELETE FROM 'vaObjectsDb'
WHERE vaId IN (" + string.Join(",", attributeIds.Select(a => SqlLiteral(a))) + ") AND vaObjectId IN ({0})";
                using (var command = new SQLiteCommand(connection))
                {
                    foreach (var batch in EnumerateBatch(objectIds, this.batchSize))
                    {
                        // A fresh transaction per batch; it is committed and disposed before the
                        // command is reused for the next batch.
                        command.Transaction = connection.BeginTransaction();
                        command.CommandText = string.Format(sql, string.Join(",", batch.Select(a => SqlLiteral(a))));
                        command.ExecuteNonQuery();
                        command.Transaction.Commit();
                        command.Transaction.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns every stored value of any listed attribute whatever its content, grouped by
        /// object id like SearchAll.
        /// </summary>
        internal Dictionary<string, List<VaData>> SearchVaPresent(Dictionary<Guid, VirtualAttribute> vaDefs, IEnumerable<string> attributeIds, VaSystemEnum? targetSystem)
        {
            Dictionary<string, List<VaData>> results = new Dictionary<string, List<VaData>>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection connection = this.GetConnecttion())
            {
                connection.Open();
                using (var command = new SQLiteCommand(connection))
                {
                    VaSearchPresent(command, attributeIds, targetSystem);

                    using (var reader = command.ExecuteReader())
                    {
                        foreach (DbDataRecord record in reader)
                        {
                            VaDataRaw vaRow = ReadRawVa(record);
                            AddToResult(vaDefs, vaRow, results);
                        }
                    }
                }
            }

            return results;
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Creates an unopened connection on each call; callers open it and dispose it with using.
        /// </summary>
        private SQLiteConnection GetConnecttion()
        {
            return new SQLiteConnection($"Data Source={this.name};version=3;new=False;datetimeformat=CurrentCulture;");
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles embedded quotes so it reads back as one SQL
        /// string literal: O'Neil becomes 'O''Neil'. Null becomes ''.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Picks the query builder from the attribute type. Integer and User unbox value as int, so
        /// it must be a boxed int; a boxed long throws InvalidCastException. String expects a
        /// string value. Any other type throws NotSupportedException.
        /// </summary>
        private static void VaSearchValue(SQLiteCommand command, string attributeId, VaTypeEnum vaType, object value, VaSystemEnum? targetSystem)
        {
            switch (vaType)
            {
                case VaTypeEnum.String:
                    VaSearchString(command, attributeId, value as string, targetSystem);
                    break;

                case VaTypeEnum.Integer:
                case VaTypeEnum.User:
                    VaSearchInt(command, attributeId, (int)value, targetSystem);
                    break;

                case VaTypeEnum.Blob:
                    VaSearchBlob(command, attributeId, value as byte[], targetSystem);
                    break;

                default:
                    throw new NotSupportedException();
            }
        }

        private static void VaSearchBlob(SQLiteCommand command, string attributeId, byte[] value, VaSystemEnum? targetSystem)
        {
            // The bytes are written inside an x'...' blob literal, so only rows holding exactly
            // these bytes match.
            string where = $"vav.'vaId' = {SqlLiteral(attributeId)} AND vav.'valBlob' = x'{SQLiteUtils.BlobSQLite(value)}'";
            // When a system is given, its enum name is compared with valSystem and ANDed in front
            // of the attribute condition.
            if (targetSystem.HasValue)
            {
                where = $"vav.'valSystem' = '{targetSystem}' AND {where}";
            }

            command.CommandText = $@"
SELECT
    vav.'id',
    vav.'vaId',
    vav.'vaObjectId',
    vav.'valStr',
    vav.'valInt',
    vav.'valTag',
    vav.'valSystem',
    vav.'valBlob'
FROM vaObjectsDb vav
WHERE {where}
";
        }

        private static void VaSearchInt(SQLiteCommand command, string attributeId, int value, VaSystemEnum? targetSystem)
        {
            // The integer is written as decimal digits directly into the statement.
            string where = $"vav.'vaId' = {SqlLiteral(attributeId)} AND vav.'valInt' = {value}";
            if (targetSystem.HasValue)
            {
                where = $"vav.'valSystem' = '{targetSystem}' AND {where}";
            }

            command.CommandText = $@"
SELECT
    vav.'id',
    vav.'vaId',
    vav.'vaObjectId',
    vav.'valStr',
    vav.'valInt',
    vav.'valTag',
    vav.'valSystem',
    vav.'valBlob'
FROM vaObjectsDb vav
WHERE {where}
";
        }

        private static void VaSearchString(SQLiteCommand command, string attributeId, string value, VaSystemEnum? targetSystem)
        {
            // Strips percent signs and both quote characters before the value goes into LIKE:
            // ab%c'd becomes abcd, giving LIKE '%abcd%', which matches any stored string
            // containing abcd. Underscores are kept and still act as a single-character wildcard.
            string sanitizedString = value.Replace("%", "")
                .Replace("\'", "")
                .Replace("\"", "");

            string where = $"vav.'vaId' = {SqlLiteral(attributeId)} AND vav.'valStr' LIKE '%{sanitizedString}%'";
            if (targetSystem.HasValue)
            {
                where = $"vav.'valSystem' = '{targetSystem}' AND {where}";
            }

            command.CommandText = $@"
SELECT
    vav.'id',
    vav.'vaId',
    vav.'vaObjectId',
    vav.'valStr',
    vav.'valInt',
    vav.'valTag',
    vav.'valSystem',
    vav.'valBlob'
FROM vaObjectsDb vav
WHERE {where}
";
        }

        /// <summary>
        /// ORs together one vaId test per attribute; with ids a and b and a system it becomes
        /// valSystem = 'X' AND (vaId = 'a' OR vaId = 'b'). The parentheses keep the system test
        /// applied to every id, since AND binds tighter than OR.
        /// </summary>
        private static void VaSearchPresent(SQLiteCommand command, IEnumerable<string> attributeIds, VaSystemEnum? targetSystem)
        {
            List<string> attrWheres = new List<string>();
            foreach (var attrId in attributeIds)
            {
                attrWheres.Add($"vav.'vaId' = {SqlLiteral(attrId)}");
            }
            var fullWhere = string.Join(" OR ", attrWheres);
            if (targetSystem.HasValue)
            {
                fullWhere = $"vav.'valSystem' = '{targetSystem}' AND ({fullWhere})";
            }

            command.CommandText = $@"
SELECT
    vav.'id',
    vav.'vaId',
    vav.'vaObjectId',
    vav.'valStr',
    vav.'valInt',
    vav.'valTag',
    vav.'valSystem',
    vav.'valBlob'
FROM vaObjectsDb vav
WHERE {fullWhere}
";
        }

        /// <summary>
        /// Maps each DBNull column to null and casts the rest to their .NET types, with valInt
        /// unboxed as long. The id column is selected by the queries but not read here.
        /// </summary>
        private static VaDataRaw ReadRawVa(DbDataRecord record)
        {
            return new VaDataRaw
            {
                AttrId = record["vaId"] == DBNull.Value ? null : (string)record["vaId"],
                ObjectId = record["vaObjectId"] == DBNull.Value ? null : (string)record["vaObjectId"],
                ValueStr = record["valStr"] == DBNull.Value ? null : (string)record["valStr"],
                ValueInt = record["valInt"] == DBNull.Value ? (long?)null : (long)record["valInt"],
                Tag = record["valTag"] == DBNull.Value ? null : (string)record["valTag"],
                System = record["valSystem"] == DBNull.Value ? null : (string)record["valSystem"],
                ValueBlob = record["valBlob"] == DBNull.Value ? null : (byte[])record["valBlob"],
            };
        }

        /// <summary>
        /// Drops rows with a blank object id, an attribute id that is not a Guid, or a Guid absent
        /// from vaDefs, writing a trace message for each. Other rows gain the definition's name and
        /// type and are appended to the object's list, which is created on first use.
        /// </summary>
        private static void AddToResult(Dictionary<Guid, VirtualAttribute> vaDefs, VaDataRaw vaRaw, Dictionary<string, List<VaData>> results)
        {
            if (string.IsNullOrWhiteSpace(vaRaw.ObjectId))
            {
                PolicyManagerWindowsService.GetLog().Trace("AddToResult: ObjectId is empty.");
                return;
            }

            if (vaRaw.AttrId == null || !Guid.TryParse(vaRaw.AttrId, out Guid attrId))
            {
                PolicyManagerWindowsService.GetLog().Trace("AddToResult: Unable to parse va id: {0}", vaRaw.AttrId);
                return;
            }

            if (!vaDefs.TryGetValue(attrId, out VirtualAttribute attrDef))
            {
                PolicyManagerWindowsService.GetLog().Trace("AddToResult: Unable to find va id: {0}", attrId);
                return;
            }

            VaData data = new VaData
            {
                AttrId = attrId,
                ValueStr = vaRaw.ValueStr,
                ValueInt = vaRaw.ValueInt,
                ValueBlob = vaRaw.ValueBlob,
                AttrName = attrDef.Name,
                Type = attrDef.Type,
            };

            if (!results.TryGetValue(vaRaw.ObjectId, out List<VaData> list))
            {
                results.Add(vaRaw.ObjectId, list = new List<VaData>());
            }

            list.Add(data);
        }

        /// <summary>
        /// Splits the ids into consecutive lists of batchSize, the last holding the remainder: 250
        /// with 100 gives ceiling(2.5) = 3 batches, and the third starts at 200 with length 250 -
        /// 200 = 50. An empty input gives no batches. The source is enumerated once to count and
        /// again for each batch through Skip and Take.
        /// </summary>
        private static List<List<string>> EnumerateBatch(IEnumerable<string> array, int batchSize)
        {
            List<List<string>> result = new List<List<string>>();

            int arrayCount = array.Count();
            int batchCount = (int)Math.Ceiling(arrayCount / (double)batchSize);
            for (int i = 0; i < batchCount; i++)
            {
                int startIndex = i * batchSize;
                int lenght = startIndex + batchSize > arrayCount ? (arrayCount - startIndex) : batchSize;
                result.Add(array.Skip(startIndex).Take(lenght).ToList());
            }

            return result;
        }

        #endregion Private Methods

        #region Private Classes

        /// <summary>
        /// Column values of one row before AddToResult validates them.
        /// </summary>
        private class VaDataRaw
        {
            #region Public Properties

            public string AttrId { get; set; }

            public string ObjectId { get; set; }

            public string System { get; set; }

            public string Tag { get; set; }

            public string ValueStr { get; set; }

            public long? ValueInt { get; set; }

            public byte[] ValueBlob { get; set; }

            #endregion Public Properties
        }

        #endregion Private Classes
    }
}
