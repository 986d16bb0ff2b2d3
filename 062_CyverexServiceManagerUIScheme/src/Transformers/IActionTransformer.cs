using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    /// <summary>
    /// Преобразует команду в кнопку.
    /// </summary>
    public interface IActionTransformer
    {
        /// <summary>
        /// Создаем кнопку.
        /// </summary>
        Task<UIAction> GetAction(IUISchemeContext context);
    }
}
