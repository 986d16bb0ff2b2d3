namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    public enum subscriptionStatus
    {
        /// <summary>
        /// Values are implicit, so active is 0 and is also the value of an unset field.
        /// </summary>
        active,
        expired,
        overused,
        deactivated,
        error,
        attentionNeeded,
        /// <summary>
        /// The statuses the licensing service (063) also reads from a subscription.
        /// </summary>
        limitation,
        warning,
        archived,
        subscribing,
        inactive
    }

    public enum subscriptionType
    {
        trial,
        paid,
        free,
    }
}
