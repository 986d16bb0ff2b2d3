namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// SQL selects against the service's configuration database.
    /// </summary>
    public interface IConfigDbProvider : IDbProvider
    {
    }
}
