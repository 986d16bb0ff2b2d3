namespace Cyverex.PolicyManager.Common.Misc
{
    /// <summary>
    /// Indicates the source of files or setting of properties
    /// </summary>
    public enum PickerFileSourceType
    {
        /// <summary>
        /// Path and Parameter are 0 and 1; reordering swaps how a stored source is read.
        /// </summary>
        Path,//path to file
        Parameter,//name of parameter
        AppResource//name of a resource of the program
    }
    /// <summary>
    /// Indicates what is the type of the file
    /// </summary>
    public enum PropertyPickerInfoType
    {
        Unknown,
        File,
        DataType,
        SqlTable,
        SqlDatabase,
        SqlColumns,
        SqlStoredProc,
        DataTypeList,
        RuleList,
        MSGraphReportList,
        MSGraphReportColumns,
        GetEnumerateColumnEllipsis_SQL_Table,
        GetEnumerateColumns_SQL_Table,
        GetEnumerateMSGraphReports_Office365,
        MSGraphReportColumnNames,
        SQLData,
        DLLClass_Method_Return_Prop,
        DLLClass_Method_Return_StrOut_Advp_IfDefined,
        GraphUsersTeams,
        MsGraphReportsWithContext,
        PowerShellCmdLet,
        PowerShellCmdLetExGetPickerProps,
        PowerShellCustomCmdLet,
        PowerShellCustomCmdLetDistributionGroups,
        PowerShellCustomCmdLetGroups
    }

    /// <summary>
    /// Error is 0, so an unset status reads as Error.
    /// </summary>
    [System.Serializable]
    public enum SuspendOpStatusEnum
    {
        Error,
        Success,
        Skip
    }
}
