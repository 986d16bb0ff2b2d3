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
        attentionNeeded
    }

    public enum subscriptionType
    {
        trial,
        paid,
        free,
    }
}
