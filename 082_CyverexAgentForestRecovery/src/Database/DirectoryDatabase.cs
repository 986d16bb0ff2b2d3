using Cyverex.Agent.ForestRecovery.Database.Exceptions;
using DSInternals.DataStore;
using log4net;

using System;

namespace Cyverex.Agent.ForestRecovery.Database
{
    /// <summary>
    /// The restored directory database (ntds.dit) opened through DSInternals' directory agent.
    /// Disposing closes the agent, and the context too when ownsContext is set.
    /// </summary>
    public class DirectoryDatabase : IDisposable
    {
        private readonly DirectoryAgent _agent;
        private readonly ILog _log;

        public DirectoryDatabase(DirectoryContext context, ILog log, bool ownsContext)
        {
            _log = log;
            _agent = new DirectoryAgent(context, ownsContext);
        }

        /// <summary>
        /// Re-encrypts the PEK list from oldBootKey to newBootKey. A PEK that the old key does not
        /// decrypt is reported as PekDecryptFailedException with the key in hex.
        /// </summary>
        public void ChangeBootKey(byte[] oldBootKey, byte[] newBootKey)
        {
            _log.Info("Re-encrypting the PEK list with the current boot key");
            try
            {
                _agent.ChangeBootKey(oldBootKey, newBootKey);
            }
            catch (FormatException e) when (e is not PekDecryptFailedException)
            {
                throw new PekDecryptFailedException(null, oldBootKey, "The PEK list could not be decrypted with the boot key of the backup's SYSTEM hive.", e);
            }
        }

        public void Dispose()
        {
            _agent.Dispose();
        }
    }
}
