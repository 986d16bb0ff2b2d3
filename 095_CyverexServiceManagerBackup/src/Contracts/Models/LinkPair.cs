/*
 * Pairs two graph objects joined through a named property and derives a path string for each. The
 * left object may be null, while the right object must not be, because it is dereferenced
 * directly. The OnPrem and Ignore flags are stored as given, and Ignore is the only member that
 * can change later.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts.Models
{
    public class LinkPair
    {
        public LinkPair(GraphObject left, GraphObject right, string property, bool onPrem, bool ignored = false)
        {
            // LeftPath combines the left object's original path with the property name, and stays
            // null when that path is null or empty.
            var leftPath = left?.GetOriginalPath();
            if (!string.IsNullOrEmpty(leftPath))
            {
                LeftPath = GraphPath.Build(leftPath, property);
            }

            // RightPath is the right object's original path alone, with no property appended.
            var rightPath = right.GetOriginalPath();
            if (!string.IsNullOrEmpty(rightPath))
            {
                RightPath = rightPath;
            }

            LeftObject = left;
            RightObject = right;
            Property = property;
            OnPrem = onPrem;
            Ignore = ignored;
        }

        public string LeftPath { get; }

        public string RightPath { get; }

        public string Property { get; }

        public bool OnPrem { get; }

        public string LeftObjectName => LeftObject?.GetObjectName();

        public string RightObjectName => RightObject?.GetObjectName();

        public bool Ignore { get; set; }

        public GraphObject LeftObject { get; }

        public GraphObject RightObject { get; }
    }
}
