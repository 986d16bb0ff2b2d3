using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// Object pickers, read and changed through the shared admin object contract.
    /// </summary>
    public interface IObjectPickerProvider : IAdminObjectProvider<objectPicker>
    {
    }
}
