/*
 * Sets one named binding on a UI item and creates the bindings dictionary on first use. Setting
 * the same property again overwrites its earlier value.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Extentions
{
    public static class BindingsExtentions
    {
        public static UIItem AddBinding(this UIItem item, string property, string value)
        {
            if (item.Bindings == null)
            {
                item.Bindings = new Dictionary<string, string>();
            }

            item.Bindings[property] = value;
            return item;
        }
    }
}
