/*
 * Labels the stages of a backup recovery with fixed integer codes; none is zero, the enum's
 * default.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    /// <ignore/>
    public enum recoveryStage
    {
        none = 0,
        restorePreparation = 2,
        restore = 3,
        installation = 4,
        /// <summary>
        /// Value 8 is the largest, so numeric comparison or sorting places it after finalization.
        /// </summary>
        uninstallation = 8,
        configuring = 5,
        availability = 6,
        finalization = 7,
    }
}
