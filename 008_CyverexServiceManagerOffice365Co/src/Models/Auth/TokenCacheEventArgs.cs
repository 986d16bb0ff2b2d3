using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// Raised when the token cache renewed the token of a credential.
    /// </summary>
    public class TokenCacheEventArgs : EventArgs
    {
        public TokenCacheEventArgs(AuthToken token, string credentialId, DateTime acquiredAt)
        {
            Token = token;
            CredentialId = credentialId;
            AcquiredAt = acquiredAt;
        }

        public AuthToken Token { get; }

        public string CredentialId { get; }

        public DateTime AcquiredAt { get; }
    }
}
