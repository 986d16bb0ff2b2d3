/*
 * Volume protection state: Off, On or Unknown, numbered 0 to 2.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public enum ProtectionStatus
    {
        Off = 0,
        On = 1,
        Unknown = 2
    }
}
