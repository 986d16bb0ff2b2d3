/*
 * Two idValuePair variants: settingValue adds an IsDefault flag, and serviceSetting also adds a
 * Section name.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class serviceSetting : idValuePair
    {
        public bool IsDefault { get; set; }
        public string Section { get; set; }
    }

    public class settingValue : idValuePair
    {
        public bool IsDefault { get; set; }
    }
}
