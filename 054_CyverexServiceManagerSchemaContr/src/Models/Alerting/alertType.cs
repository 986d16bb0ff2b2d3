namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
    /// <summary>
    /// Values of an alert's "AlertType" category; the header panels filter alerts by these names.
    /// </summary>
    public enum alertType
    {
        RiskAssessment,

        System
    }
}
