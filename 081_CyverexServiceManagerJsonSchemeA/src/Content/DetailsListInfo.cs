#pragma warning disable IDE0130
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content;
#pragma warning restore IDE0130

/// <summary>
///     Information about list table
/// </summary>
/// <param name="Id">Databind id</param>
/// <param name="Url">Request url</param>
/// <param name="DefaultGroupBy">Default group by column</param>
/// <param name="NotificationSource">SourceId of notification source</param>
/// <param name="NotificationMode">Mode for notifying connected users</param>
/// <param name="Сolumns">Columns</param>
#pragma warning disable CA2227
public record DetailsListInfo(
    string Id,
    string Url,
    string DefaultGroupBy,
    string NotificationSource,
    string NotificationMode,
    Forms.ColumnInfo[] Сolumns);
#pragma warning restore CA2227
