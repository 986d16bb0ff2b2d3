namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
    /// <summary>
    /// Names of the alert properties used in query filters; each member is written as its name.
    /// </summary>
    public enum alertProperties
    {
        status,

        autoHide,

        categories,

        lastModifiedDateTime
    }
}
