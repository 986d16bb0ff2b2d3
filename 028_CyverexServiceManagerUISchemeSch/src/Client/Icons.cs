/*
 * Maps an action name to an icon name by checking, in a fixed order, whether the action contains
 * each of a list of keywords, ignoring case. The first keyword found decides the icon, so a
 * broader keyword placed earlier wins over a more specific one placed later, and the order of the
 * checks is part of the behaviour. Several keywords share an icon, such as run and start both
 * giving Play. When no keyword matches, the result is null.
 */
using System;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Client
{
    /// <summary>
    /// Bunch of icons
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Get icon from the lookup entity
        /// </summary>
        /// <param name="action">The action</param>
        public static string LookupIcon(string action)
        {
            // Matching is by substring, not whole word, so any action with run anywhere in it, in
            // any case, gets Play; action must not be null, since Contains is called on it
            // directly.
            if (action.Contains("run", StringComparison.OrdinalIgnoreCase))
                return "Play";
            // The restartService exclusion lets that action pass this check even though it
            // contains start, so it can reach its own check further down; for example,
            // restartService fails every earlier keyword and this start check, then matches
            // restartService and returns Rerun.
            if (action.Contains("start", StringComparison.OrdinalIgnoreCase) && !action.Contains("restartService", StringComparison.OrdinalIgnoreCase))
                return "Play";
            if (action.Contains("shutdown", StringComparison.OrdinalIgnoreCase))
                return "CircleStop";
            if (action.Contains("stop", StringComparison.OrdinalIgnoreCase))
                return "CircleStop";
            if (action.Contains("check", StringComparison.OrdinalIgnoreCase))
                return "CheckMark";
            if (action.Contains("verify", StringComparison.OrdinalIgnoreCase))
                return "CheckMark";
            if (action.Contains("test", StringComparison.OrdinalIgnoreCase))
                return "TestAutoSolid";
            if (action.Contains("grant", StringComparison.OrdinalIgnoreCase))
                return "VerifiedBrand";
            if (action.Contains("restore", StringComparison.OrdinalIgnoreCase))
                return "Redo";
            // This check comes before the delete check because undelete also contains delete;
            // undeleteItem returns RemoveFromTrash here instead of Delete.
            if (action.Contains("undelete", StringComparison.OrdinalIgnoreCase))
                return "RemoveFromTrash";
            if (action.Contains("rollback", StringComparison.OrdinalIgnoreCase))
                return "Rotate";
            if (action.Contains("rediscover", StringComparison.OrdinalIgnoreCase))
                return "ProfileSearch";
            if (action.Contains("sync", StringComparison.OrdinalIgnoreCase))
                return "SyncStatus";
            if (action.Contains("import", StringComparison.OrdinalIgnoreCase))
                return "Upload";
            if (action.Contains("getRenewLink", StringComparison.OrdinalIgnoreCase))
                return "RibbonSolid";
            if (action.Contains("getActivationLink", StringComparison.OrdinalIgnoreCase))
                return "VerifiedBrandSolid";
            if (action.Contains("getCounters", StringComparison.OrdinalIgnoreCase))
                return "PieDouble";
            if (action.Contains("rebuild", StringComparison.OrdinalIgnoreCase))
                return "Sync";
            // sendLogs is checked before the general send check; both give Send, so moving either
            // check keeps the result.
            if (action.Contains("sendLogs", StringComparison.OrdinalIgnoreCase))
                return "Send";
            if (action.Contains("disableLogging", StringComparison.OrdinalIgnoreCase))
                return "Blocked2Solid";
            if (action.Contains("enableLogging", StringComparison.OrdinalIgnoreCase))
                return "CRMCustomerInsightsApp";
            if (action.Contains("clearLogs", StringComparison.OrdinalIgnoreCase))
                return "Broom";
            if (action.Contains("restartService", StringComparison.OrdinalIgnoreCase))
                return "Rerun";
            if (action.Contains("configureDatabase", StringComparison.OrdinalIgnoreCase))
                return "Database+Repair";
            if (action.Contains("download", StringComparison.OrdinalIgnoreCase))
                return "Download";
            if (action.Contains("send", StringComparison.OrdinalIgnoreCase))
                return "Send";
            if (action.Contains("createReport", StringComparison.OrdinalIgnoreCase))
                return "ReportDocument";
            // export is checked after download, send and createReport, so an action that also
            // holds one of those gets that earlier icon instead.
            if (action.Contains("export", StringComparison.OrdinalIgnoreCase))
                return "DownloadDocument";
            if (action.Contains("createAlertRule", StringComparison.OrdinalIgnoreCase))
                return "Warning";
            if (action.Contains("delete", StringComparison.OrdinalIgnoreCase))
                return "Delete";
            if (action.Contains("dismiss", StringComparison.OrdinalIgnoreCase) || action.Contains("dismissAll", StringComparison.OrdinalIgnoreCase))
                return "WorkItemAlert";
            if (action.Contains("resetDefault", StringComparison.OrdinalIgnoreCase))
                return "CommandPrompt+Repair";
            if (action.Contains("reportTelemetry", StringComparison.OrdinalIgnoreCase))
                return "CloudUpload";
            if (action.Contains("updateTelemetryService", StringComparison.OrdinalIgnoreCase))
                return "CloudDownload";
            if (action.Contains("setAsDefault", StringComparison.OrdinalIgnoreCase))
                return "CheckboxComposite";

            // Reached only when none of the keywords occurs in action; callers receive null rather
            // than a default icon.
            return null;
        }
    }
}
