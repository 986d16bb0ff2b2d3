using System.Collections.Generic;
using System.Dynamic;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    /// <summary>
    /// One row of the licence quota grid: its cells are members named by their column, so the grid
    /// binds a column to the member of the same name.
    /// </summary>
    public class DynamicListItem : DynamicObject
    {
        private readonly Dictionary<string, object> _members = new Dictionary<string, object>();

        /// <summary>The cell of the column, or null when the row has none.</summary>
        public object GetMemberContent(string name)
        {
            object value;
            return _members.TryGetValue(name, out value) ? value : null;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = GetMemberContent(binder.Name);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            _members[binder.Name] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return _members.Keys;
        }
    }
}
