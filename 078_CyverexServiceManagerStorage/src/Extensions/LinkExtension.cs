using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    public static class LinkExtension
    {
        /// <summary>
        /// A plain record link has none of the key, back-reference, path or deep-path flags.
        /// </summary>
        public static bool IsRecordLink(this LinkDefinition linkDef)
        {
            return !linkDef.Flags.HasFlag(LinkFlags.KeyObject) 
                && !linkDef.Flags.HasFlag(LinkFlags.BackReference)
                && !linkDef.Flags.HasFlag(LinkFlags.PathLink)
                && !linkDef.Flags.HasFlag(LinkFlags.DeepPathLink);
        }

        /// <summary>
        /// Must apply the same rule as the LinkDefinition overload above.
        /// </summary>
        public static bool IsRecordLink(this Reference linkDef)
        {
            return !linkDef.Flags.HasFlag(LinkFlags.KeyObject)
                && !linkDef.Flags.HasFlag(LinkFlags.BackReference)
                && !linkDef.Flags.HasFlag(LinkFlags.PathLink)
                && !linkDef.Flags.HasFlag(LinkFlags.DeepPathLink);
        }

        public static bool IsKeyLink(this Reference linkDef)
        {
            return linkDef.Flags.HasFlag(LinkFlags.KeyObject);
        }

        public static bool IsPathLink(this Reference linkDef)
        {
            return linkDef.Flags.HasFlag(LinkFlags.PathLink);
        }

        public static bool IsDeepPathLink(this Reference linkDef)
        {
            return linkDef.Flags.HasFlag(LinkFlags.DeepPathLink);
        }

        /// <summary>
        /// The parent-path test is the BackReference flag.
        /// </summary>
        public static bool IsParentPathLink(this Reference linkDef)
        {
            return linkDef.Flags.HasFlag(LinkFlags.BackReference);
        }
    }
}
