/*
 * A plain Id and Value string pair, the base of settingValue and serviceSetting.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class idValuePair
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }
}
