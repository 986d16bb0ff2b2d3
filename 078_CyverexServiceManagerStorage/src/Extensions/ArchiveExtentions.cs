/*
 * Helpers that map archive records to database target names and decide whether an archive database
 * belongs to the current machine. The graph-object and typed-model overloads share one rule, and
 * both end in the string overload.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    internal static class ArchiveExtentions
    {
        public static string GetDatabaseTargetName(this GraphObject archive)
        {
            // When the property is absent, the type defaults to configuration, so an untyped
            // archive gets no target name.
            var databaseType = archive.Get<archiveDatabaseType>(nameof(archiveDatabase.databaseType), archiveDatabaseType.configuration);

            if(databaseType == archiveDatabaseType.configuration)
            {
                // Configuration archives have no database of their own, so callers get null
                // instead of a name.
                return null;
            }

            return GetDatabaseTargetName(archive.GetId());
        }

        public static string GetDatabaseTargetName(this archiveDatabase archive)
        {
            if (archive.databaseType == archiveDatabaseType.configuration)
            {
                return null;
            }

            return GetDatabaseTargetName(archive.id);
        }

        public static string GetDatabaseTargetName(this string id)
        {
            // For example, id "42" gives "archive_42".
            return $"archive_{id}";
        }

        public static bool IsMyDatabase(this string owner)
        {
            // Compares the owner with the machine name, ignoring case, so "HOST1" and "host1"
            // match; a null owner never matches.
            return owner != null && owner.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsMyDatabase(this archiveDatabase archive)
        {
            return IsMyDatabase(archive.owner);
        }
    }

}
