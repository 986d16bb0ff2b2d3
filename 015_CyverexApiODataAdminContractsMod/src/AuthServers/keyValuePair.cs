namespace Cyverex.Api.OData.Admin.Contracts.Model.AuthServers
{
    /// <summary>
    /// A named value (a claim, a discovery document property).
    /// </summary>
    public class keyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
