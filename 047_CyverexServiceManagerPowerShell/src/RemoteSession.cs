/*
 * Wraps a remote shell session object so that disposing it removes the session through the local
 * shell. Dispose runs Remove-PSSession on the local session with the remote object as its Session
 * argument, and logs the outcome.
 */
using System;
using System.Collections.Generic;

using Cyverex.ServiceManager.PowerShell.Contracts;

using log4net;

namespace Cyverex.ServiceManager.PowerShell
{
    public class RemoteSession : IRemoteSession
    {
        private readonly ILog logger;
        private readonly IShellSession localSession;
        private IShellObject remoteSession;

        public RemoteSession(ILog logger, IShellSession localSession, IShellObject remoteSession)
        {
            this.logger = logger;
            this.localSession = localSession;
            this.remoteSession = remoteSession;
        }

        public object BaseObject => remoteSession?.BaseObject;

        public void Dispose()
        {
            // After the reference is cleared BaseObject is null, so later Dispose calls do
            // nothing.
            if (localSession != null && BaseObject != null)
            {
                try
                {
                    var parameters = new Dictionary<string, object> { { "Session", BaseObject } };
                    localSession.InvokePipeCommand("Remove-PSSession", parameters);
                    logger.Info("Remote session is removed");
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to remove a remote session", e);
                }
                // Cleared even when removal failed.
                remoteSession = null;
            }
        }
    }
}
