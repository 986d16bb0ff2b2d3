/*
 * Immutable credential record: the constructor sets all five values once and the get-only
 * properties expose them, so changing a credential means building a new instance.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public class Credential
    {
        /// <summary>
        /// The parameter order puts comment before credentialType, which is not the order of the
        /// assignments below, so positional callers must follow this signature.
        /// </summary>
        public Credential(string target, string userName, string password, string comment, CredentialType credentialType)
        {
            Target = target;
            UserName = userName;
            Password = password;
            CredentialType = credentialType;
            Comment = comment;
        }

        public CredentialType CredentialType { get; }

        public string Target { get; }

        public string UserName { get; }

        public string Password { get; }

        public string Comment { get; }
    }
}
