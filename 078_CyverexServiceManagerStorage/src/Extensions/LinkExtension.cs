/*
 * Classifies link definitions and references by their LinkFlags. A record link is one that carries
 * none of the key, parent-path, path or deep-path flags.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    public static class LinkExtension
    {
        public static bool IsRecordLink(this LinkDefinition linkDef)
        {
            // True only when all four flags are absent.
            return !linkDef.Flags.HasFlag(LinkFlags.KeyLink) 
                && !linkDef.Flags.HasFlag(LinkFlags.ParentPath)
                && !linkDef.Flags.HasFlag(LinkFlags.Path)
                && !linkDef.Flags.HasFlag(LinkFlags.DeepPath);
        }

        /// <summary>
        /// Applies the same four-flag test to a Reference.
        /// </summary>
        public static bool IsRecordLink(this Reference linkDef)
        {
            return !linkDef.Flags.HasFlag(LinkFlags.KeyLink)
                && !linkDef.Flags.HasFlag(LinkFlags.ParentPath)
                && !linkDef.Flags.HasFlag(LinkFlags.Path)
                && !linkDef.Flags.HasFlag(LinkFlags.DeepPath);
        }

        /// <summary>
        /// The single-flag checks below are independent, so a reference with several flags can pass
        /// more than one of them.
        /// </summary>
        public static bool IsKeyLink(this Reference linkDef)
        {
            return linkDef.Flags.HasFlag(LinkFlags.KeyLink);
        }

        public static bool IsPathLink(this Reference linkDef)
        {
            return linkDef.Flags.HasFlag(LinkFlags.Path);
        }

        public static bool IsDeepPathLink(this Reference linkDef)
        {
            return linkDef.Flags.HasFlag(LinkFlags.DeepPath);
        }

        public static bool IsParentPathLink(this Reference linkDef)
        {
            return linkDef.Flags.HasFlag(LinkFlags.ParentPath);
        }
    }
}
