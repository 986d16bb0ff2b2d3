namespace Cyverex.ServiceManager.Configuration.Contracts;

using System;

public sealed class ManagedSystemUpdateArgs : EventArgs
{
    public ManagedSystemUpdateArgs(string id)
    {
        SystemId = id;
        // CredentialId stays null when only the system is identified.
        CredentialId = null;
    }

    public ManagedSystemUpdateArgs(string id, string credentialId)
    {
        // A null system ID becomes the empty-GUID string, so SystemId is never null from this
        // overload; the single-argument constructor keeps a null ID as passed.
        SystemId = id ?? Guid.Empty.ToString();
        CredentialId = credentialId;
    }

    /// <summary>
    /// The system id whose cache was updated.
    /// </summary>
    public string SystemId { get; private set; }

    /// <summary>
    /// The credential id used by the system whose cache was updated.
    /// </summary>
    public string CredentialId { get; private set; }
}
