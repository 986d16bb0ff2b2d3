/*
 * Editable list of objects, shown through a display property, with item click and delete actions.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.Lists;

public class ObjectListEditor : UIComponent
{
    public string DisplayProperty { get; set; }

    public IEnumerable<ObjectListItem> Items { get; set; }

    public UIAction ItemClick { get; set; }

    public UIAction DeleteItemClick { get; set; }
}

public class ObjectListItem
{
    /// <summary>
    /// Value is a public field, not a property.
    /// </summary>
    public object Value;
}
