namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Activation state of the product.
    /// </summary>
    public enum activationState
    {
        /// <summary>
        /// Not activated.
        /// </summary>
        notActivated = 0,
        /// <summary>
        /// State of the bare trial license activation.
        /// </summary>
        trialStarted = 1,
        /// <summary>
        /// State of the fully valid regognized commercial or trial license.
        /// </summary>
        valid = 2,
        /// <summary>
        /// State of the bare freeware license activation.
        /// </summary>
        freewareStarted = 3,
        /// <summary>
        /// State of the fully valid regognized freeware license.
        /// </summary>
        freewareValid = 4
    }
}
