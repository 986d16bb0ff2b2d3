/*
 * A Div that reports Div's UIID "ui:div", rather than the "ui:part" the base constructor derives.
 */
using Cyverex.ServiceManager.UIScheme.Core.Containers;

namespace Cyverex.ServiceManager.UIScheme.Core
{
    public class UIPart : Div
    {
        public UIPart()
        {
            UIID = Prefix + StringUtils.GetDashedId(typeof(Div).Name, false);
        }
    }
}
