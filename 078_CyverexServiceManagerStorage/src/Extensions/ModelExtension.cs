/*
 * Converts raw storage statistics (sessions, indexes, tables) into the schema's database info
 * models, giving each one an id and a display objectName. Size values are turned into strings with
 * FormatSize.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    public static class ModelExtension
    {
        internal static databaseSessionInfo Convert(this SessionInfo session)
        {
            // For example, session Id 53 gives id "53" and objectName "Session 53".
            return new databaseSessionInfo
            {
                id = session.Id.ToString(),
                objectName = $"Session {session.Id}",
                sessionId = session.Id,
                kpid = session.Kpid,
                blocked = session.Blocked,
                lastWaitType = session.LastWaitType.Trim(),
                databaseName = session.DatabaseName.Trim(),
                uid = session.Uid,
                cpu = session.Cpu,
                physicalIo = session.PhysicalIo,
                memUsage = session.MemUsage,
                loginTime = session.LoginTime,
                lastBatch = session.LastBatch,
                ecid = session.Ecid,
                openTransactions = session.OpenTransactions,
                status = session.Status.Trim(),
                host = session.Host.Trim(),
                programName = session.ProgramName.Trim(),
                process = session.Process.Trim(),
                ntDomain = session.NtDomain.Trim(),
                ntUserName = session.NtUserName.Trim(),
                netAddress = session.NetAddress.Trim(),
                netLibrary = session.NetLibrary.Trim(),
                loginName = session.LoginName.Trim(),
                command = session.Command.Trim(),
                commandText = session.CommandText.Trim(),
                requestId = session.RequestId
            };
        }

        internal static databaseIndexInfo Convert(this IndexInfo i)
        {
            // An unnamed index takes its name from table and type; for example, table "Orders"
            // with type "HEAP" gives "Orders_HEAP". The same value fills both objectName and name.
            var name = string.IsNullOrEmpty(i.Name) ? i.TableName + "_" + i.Type : i.Name;

            return new databaseIndexInfo
            {
                id = $"{i.ObjectId}_{i.IndexId}",
                objectName = name,
                name = name,
                table = i.TableName,
                type = i.Type,
                recordCount = i.RecordCount,
                usedSpace = i.UsedSpace.FormatSize(),
                fragmentation = i.Fragmentation
            };
        }

        internal static databaseTableInfo Convert(this TableInfo t)
        {
            var dbTableInfo = new databaseTableInfo
            {
                id = t.ObjectId.ToString(),
                objectName = string.IsNullOrEmpty(t.Description) ? t.Name : $"{t.Name} ({t.Description})",
                name = t.Name,
                description = t.Description,
                recordCount = t.RecordCount,
                totalSpace = t.TotalSpace.FormatSize(),
                usedSpace = t.UsedSpace.FormatSize(),
                unusedSpace = t.UnusedSpace.FormatSize()
            };

            return dbTableInfo;
        }
    }
}
