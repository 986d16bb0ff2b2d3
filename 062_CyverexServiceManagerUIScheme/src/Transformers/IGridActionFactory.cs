/*
 * Declares a factory returning the command bar items for a grid.
 */
using Cyverex.ServiceManager.UIScheme.Core.Commands;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    public interface IGridActionFactory
    {
        CommandBarItemProps[] Create();
    }
}
