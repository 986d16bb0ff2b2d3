using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Provides report detail on directory restore sets.
    /// </summary>
    internal class RestoreReportItem
    {
        /// <summary>
        /// Instantiates an item for the restore report.
        /// </summary>
        /// <param name="pair">Object link pair.</param>
        internal RestoreReportItem(LinkPair pair)
        {
            IsOnPremSource = pair.OnPrem;

            // Prefers the path the object had before it was moved or deleted, so the report shows
            // where it originally lived; falls back to its current path when no original path is
            // recorded.
            Path = pair.LeftObject.GetOriginalPath() ?? pair.LeftObject.GetObjectPath();

            Name = pair.LeftObject.GetObjectName();

            Type = pair.LeftObject.GetObjectType();

            // Only the left object of the pair is reported; the other side of the link is not
            // kept.
            Entity = pair.LeftObject;
        }

        /// <summary>
        /// Instantiates an item for the restore report.
        /// </summary>
        /// <param name="entity">Entity object.</param>
        /// <param name="isOnPremSource">Denotes whether the provided object is on-premise.</param>
        internal RestoreReportItem(GraphObject entity, bool isOnPremSource = false)
        {
            IsOnPremSource = isOnPremSource;

            // Unlike the link-pair constructor, there is no fallback to the current path, so Path
            // can be null here.
            Path = entity.GetOriginalPath();

            Name = entity.GetObjectName();

            Type = entity.GetObjectType();

            Entity = entity;
        }

        /// <summary>
        /// Instantiates an item for the restore report.
        /// </summary>
        /// <param name="path">Object path.</param>
        /// <param name="name">Object name.</param>
        /// <param name="type">Object type.</param>
        /// <param name="isOnPremSource">Denotes whether the provided object is on-premise.</param>
        internal RestoreReportItem(string path, string name, string type, bool isOnPremSource = false)
        {
            IsOnPremSource = isOnPremSource;

            Path = path;

            Name = name;

            Type = type;
        }

        // Properties

        internal string Type { get; private set; }

        internal string Name { get; private set; }

        internal string Path { get; private set; }

        internal bool IsOnPremSource { get; private set; }

        /// <summary>
        /// Stays null for items built from path, name and type alone, so readers must check for
        /// null before using it.
        /// </summary>
        internal GraphObject Entity { get; private set; }
    }
}
