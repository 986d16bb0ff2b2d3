namespace Cyverex.PolicyManager.Replication
{
    /// <summary>How stored passwords are prepared: hashed, protected for transfer to a subscriber, taken back from a transfer, or with the embedded key of an installation.</summary>
    public enum PreparePasswordsMode
    {
        Hash,
        Transfer,
        TransferBack,
        InstallEmbedded
    }
}
