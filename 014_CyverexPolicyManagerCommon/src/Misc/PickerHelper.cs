/*
 * Parses a picker descriptor string into a PropertyPickerInfo. The string starts with '#', its
 * fields are separated by '~', and the first field picks the source type, which decides how the
 * remaining fields are read. Optional exclude and include fields are comma lists with each item
 * trimmed. Null is returned for a string not starting with '#' or for a File, DataType,
 * DataTypeList, RuleList or MSGraphReportColumns descriptor that is too short; other short
 * descriptors return a result with only the source type and Oracle flag set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.Common.Misc
{
    /// <summary>
    /// Filled by ParseString; which members are set depends on SourceType, and members that type
    /// does not use stay null, or empty for the two lists initialized here.
    /// </summary>
    public class PropertyPickerInfo
    {
        /// <summary>
        /// Indicates whether data backed is Microsoft SQL Server or Oracle
        /// </summary>
        public bool IsOrcale { get; set; }

        public string SQLPort { get; set; }

        public PropertyPickerInfoType SourceType { get;set; }
        public PickerFileSourceType FileSourceType { get; set; }


        public string FileName { get; set; }
        public string FileParameterName { get; set; }

        /// <summary>
        /// Last entry of TypeNames, or null when the list is empty; for '#DataTypeList~A,B' it is
        /// B.
        /// </summary>
        public string TypeName => TypeNames.LastOrDefault();
        public List<string> TypeNames { get; set; } = new List<string>();

        public List<string> Exclude { get; set; }
        public List<string> Include { get; set; }

        public string LimitParamName { get; set; }

        public string RefRuleType { get; set; }

        public string SQLInstance { get; set; }

        public string SQLDatabase { get; set; }

        public string SQLCredential { get; set; }

        public string SQLTable { get; set; }

        public List<string> RuleTemplates { get; set; } = new List<string>();


        public string MSGraphReport { get; set; }
    }

    public class PickerHelper
    {
        private static char[] _charSplt = new char[] { '~' };

        public static PropertyPickerInfo ParseString(string strIn)
        {
            if (strIn == null || !strIn.StartsWith("#"))
                return null;

            var result = new PropertyPickerInfo();
            // Split always returns at least one element, so arr[0] exists even for a bare '#'.
            string[] arr = strIn.Split(_charSplt);

            if (arr.Length >= 1)
            {
                // Matching is case-insensitive: '#orcltable~S~D~C' sets IsOrcale and gives
                // SqlTable with instance S, database D and credential C; the Oracle prefixes share
                // source types with their SQL Server counterparts.
                result.IsOrcale =
                    String.Compare(arr[0], "#OrclTable", StringComparison.OrdinalIgnoreCase) == 0 ||
                    String.Compare(arr[0], "#OrclColumns", StringComparison.OrdinalIgnoreCase) == 0 ||
                    String.Compare(arr[0], "#OrclStoredProc", StringComparison.OrdinalIgnoreCase) == 0;

                // Any prefix not listed here falls back to DataType, so '#Foo~T' parses as a
                // DataType picker with TypeNames [T].
                result.SourceType = String.Compare(arr[0], "#File", StringComparison.OrdinalIgnoreCase) == 0
                    ? PropertyPickerInfoType.File
                    : String.Compare(arr[0], "#SqlTable", StringComparison.OrdinalIgnoreCase) == 0 ||
                      String.Compare(arr[0], "#OrclTable", StringComparison.OrdinalIgnoreCase) == 0
                        ? PropertyPickerInfoType.SqlTable
                        : String.Compare(arr[0], "#SqlStoredProc", StringComparison.OrdinalIgnoreCase) == 0 ||
                          String.Compare(arr[0], "#OrclStoredProc", StringComparison.OrdinalIgnoreCase) == 0
                            ? PropertyPickerInfoType.SqlStoredProc
                            : String.Compare(arr[0], "#SqlDatabase", StringComparison.OrdinalIgnoreCase) == 0
                                ? PropertyPickerInfoType.SqlDatabase
                                : String.Compare(arr[0], "#SqlColumns", StringComparison.OrdinalIgnoreCase) == 0 ||
                                  String.Compare(arr[0], "#OrclColumns", StringComparison.OrdinalIgnoreCase) == 0
                                    ? PropertyPickerInfoType.SqlColumns
                                    : String.Compare(arr[0], "#RuleList", StringComparison.OrdinalIgnoreCase) == 0
                                        ? PropertyPickerInfoType.RuleList
                                        : String.Compare(arr[0], "#DataTypeList", StringComparison.OrdinalIgnoreCase) ==
                                          0
                                            ? PropertyPickerInfoType.DataTypeList
                                            : String.Compare(arr[0], "#MSGraphReportList",
                                                  StringComparison.OrdinalIgnoreCase) == 0
                                                ? PropertyPickerInfoType.MSGraphReportList
                                                : String.Compare(arr[0], "#MSGraphReportColumns",
                                                      StringComparison.OrdinalIgnoreCase) == 0
                                                    ? PropertyPickerInfoType.MSGraphReportColumns
                                                    : PropertyPickerInfoType.DataType;
            }

            // File layout is #File~sourceType~name, optionally followed by exclude, include, limit
            // parameter and ref rule type.
            if (result.SourceType == PropertyPickerInfoType.File)
            {
                if (arr.Length < 3)
                    return null;

                // Enum.Parse is case-sensitive and throws for a name that is not a
                // PickerFileSourceType member, so a bad second field surfaces as an exception, not
                // a null result.
                result.FileSourceType = (PickerFileSourceType)Enum.Parse(typeof(PickerFileSourceType), arr[1]);

                // AppResource treats the third field as a file name; any other file source type
                // treats it as the name of a parameter.
                if (result.FileSourceType == PickerFileSourceType.AppResource)
                    result.FileName = arr[2];
                else
                    result.FileParameterName = arr[2];


                // Blank fields are skipped, so '#File~AppResource~f.txt~~a, b' leaves Exclude null
                // and sets Include to [a, b]; empty items inside a list are kept.
                if (arr.Length > 3 && !String.IsNullOrWhiteSpace(arr[3]))
                    result.Exclude =
                        arr[3].Split(',').Select(s => s.Trim()).ToList();
                if (arr.Length > 4 && !String.IsNullOrWhiteSpace(arr[4]))
                    result.Include =
                        arr[4].Split(',').Select(s => s.Trim()).ToList();
                if (arr.Length > 5 && !String.IsNullOrWhiteSpace(arr[5]))
                    result.LimitParamName = arr[5];
                if (arr.Length > 6 && !String.IsNullOrWhiteSpace(arr[6]))
                    result.RefRuleType = arr[6];
            }
            else if (result.SourceType == PropertyPickerInfoType.DataType ||
                     result.SourceType == PropertyPickerInfoType.DataTypeList)
            {
                // DataType layout is #DataType~typeName, optionally followed by exclude, include
                // and limit parameter; DataTypeList uses the same positions with a comma list of
                // type names.
                if (arr.Length < 2)
                    return null;
                // Type names from a list drop empty entries but, unlike the exclude and include
                // items, are not trimmed.
                if (result.SourceType == PropertyPickerInfoType.DataTypeList)
                    result.TypeNames.AddRange(arr[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                else
                    result.TypeNames.Add(arr[1]);

                if (arr.Length > 2 && !String.IsNullOrWhiteSpace(arr[2]))
                    result.Exclude =
                        arr[2].Split(',').Select(s => s.Trim()).ToList();
                if (arr.Length > 3 && !String.IsNullOrWhiteSpace(arr[3]))
                    result.Include =
                        arr[3].Split(',').Select(s => s.Trim()).ToList();
                if (arr.Length > 4 && !String.IsNullOrWhiteSpace(arr[4]))
                    result.LimitParamName = arr[4];
            }
            else if (result.SourceType == PropertyPickerInfoType.SqlColumns)
            {
                // SqlColumns layout is instance, database, credential and table, then optional
                // exclude, include, limit parameter and port; with fewer than five fields a result
                // is still returned, with only the source type set.
                if (arr.Length >= 5)
                {
                    result.SQLInstance = arr[1];
                    result.SQLDatabase = arr[2];
                    result.SQLCredential = arr[3];
                    result.SQLTable = arr[4];

                    if (arr.Length > 5 && !String.IsNullOrWhiteSpace(arr[5]))
                        result.Exclude =
                            arr[5].Split(',').Select(s => s.Trim()).ToList();
                    if (arr.Length > 6 && !String.IsNullOrWhiteSpace(arr[6]))
                        result.Include =
                            arr[6].Split(',').Select(s => s.Trim()).ToList();
                    if (arr.Length > 7 && !String.IsNullOrWhiteSpace(arr[7]))
                        result.LimitParamName = arr[7];
                    if (arr.Length > 8 && !String.IsNullOrWhiteSpace(arr[8]))
                        result.SQLPort = arr[8];

                }
            }
            else if ((result.SourceType == PropertyPickerInfoType.SqlTable ||
                      result.SourceType == PropertyPickerInfoType.SqlStoredProc) &&
                     (arr.Length >= 4))
            {
                // Fields two to four hold instance, database and credential, and only SqlTable
                // also takes a port from the fifth; with fewer than four fields none of the later
                // branches match either, so only the source type is set.
                result.SQLInstance = arr[1];
                result.SQLDatabase = arr[2];
                result.SQLCredential = arr[3];

                if (result.SourceType == PropertyPickerInfoType.SqlTable && arr.Length > 4) result.SQLPort = arr[4];
            }
            else if (result.SourceType == PropertyPickerInfoType.SqlDatabase && arr.Length >= 3)
            {
                // The SqlDatabase layout has no database field: it is instance then credential.
                result.SQLInstance = arr[1];
                result.SQLCredential = arr[2];
            }
            else if (result.SourceType == PropertyPickerInfoType.RuleList)
            {
                if (arr.Length < 2)
                    return null;
                // Rule template names are split on commas, with empty entries dropped and each
                // name trimmed.
                result.RuleTemplates.AddRange(arr[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).ToList());


                if (arr.Length > 2 && !String.IsNullOrWhiteSpace(arr[2]))
                    result.Exclude =
                        arr[2].Split(',').Select(s => s.Trim()).ToList();

                if (arr.Length > 3 && !String.IsNullOrWhiteSpace(arr[3]))
                    result.Include =
                        arr[3].Split(',').Select(s => s.Trim()).ToList();

                if (arr.Length > 4 && !String.IsNullOrWhiteSpace(arr[4]))
                    result.LimitParamName = arr[4];
            }

            else if (result.SourceType == PropertyPickerInfoType.MSGraphReportColumns)
            {
                if (arr.Length < 2)
                    return null;
                // Only the report name is read here; an MSGraphReportList descriptor matches no
                // branch and returns with just its source type.
                result.MSGraphReport = arr[1];
            }

            return result;
        }
    }
}
