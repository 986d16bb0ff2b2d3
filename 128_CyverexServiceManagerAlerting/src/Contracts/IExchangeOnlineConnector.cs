namespace Cyverex.ServiceManager.Alerting.Contracts
{
    /// <summary>
    /// Connector that sends its messages through Exchange Online.
    /// </summary>
    public interface IExchangeOnlineConnector : IAlertingConnector
    {
    }
}
