/*
 * Collects comparison results: a list of changes and a set of ignored paths, both filled through
 * the Add methods and emptied by Clear.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Backup.Contracts.Models
{
    public class GraphCompareReport
    {
        private List<GraphChange> changes = new List<GraphChange>();
        /// <summary>
        /// A HashSet, so adding the same path twice keeps one entry, whereas the change list keeps
        /// duplicates.
        /// </summary>
        private HashSet<string> ignored = new HashSet<string>();

        public GraphCompareReport()
        {

        }

        public void AddChange(GraphChange change)
        {
            changes.Add(change);
        }

        public void AddIgnored(string path)
        {
            ignored.Add(path);
        }

        /// <summary>
        /// Returns the internal list itself, so later AddChange calls show up through this
        /// property.
        /// </summary>
        public IEnumerable<GraphChange> CollectedChanges
        {
            get { return changes; }
        }

        public IEnumerable<string> Ignored
        {
            get { return ignored; }
        }

        /// <summary>
        /// Ignored paths count too: a report with no changes but one ignored path returns true.
        /// </summary>
        public bool AnyChanges
        {
            get { return ignored.Count > 0 || changes.Count > 0; }
        }

        public void Clear()
        {
            changes.Clear();
            ignored.Clear();
        }
    }
}
