/*
 * Guards event gathering with an exclusive lock, taken either from a local named locker or by
 * having a remote PowerShell session open a file exclusively. LockLocal keeps the lock object
 * until Dispose releases it. The remote lock lives in the session's global variable, and Dispose
 * does not touch it.
 */
using System;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.PowerShell.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Audit
{
    internal class EventGatheringLock : IDisposable
    {
        private readonly ILog _Logger;
        private readonly string _LockId;
        private IDisposable _LockObject;
        private readonly INamedLocker _NamedLocker;

        public EventGatheringLock(string uniqueId, ILog log, INamedLocker namedLocker)
        {
            _Logger = log;
            _LockId = uniqueId;
            _NamedLocker = namedLocker;
        }

        public void Dispose()
        {
            if (_LockObject != null)
            {
                _LockObject.Dispose();
                _LockObject = null;
            }
        }

        /// <summary>
        /// Returns true straight away if this instance already holds the lock. A null from TryLock
        /// means the lock is held elsewhere, and exceptions are logged and reported as false.
        /// </summary>
        public bool LockLocal()
        {
            if (_LockObject != null)
            {
                return true;
            }

            try
            {
                _LockObject = _NamedLocker.TryLock(_LockId);
                return _LockObject != null;
            }
            catch (Exception e)
            {
                _Logger.Error("Error acquiring local event gathering lock. " + e.Message);
            }

            return false;
        }

        public bool LockRemote(IRemoteInvoke remoteInvoke)
        {
            try
            {
                // File.Create opens the file with no sharing, so a second session fails while the
                // first holds the handle. DeleteOnClose removes the file when that handle closes.
                // Storing the handle in $global:lock keeps it open for the life of the session.
                // Single quotes in the id are doubled for the PowerShell literal.
                remoteInvoke.Execute("$productFolder = [IO.Path]::Combine([Environment]::GetFolderPath('CommonApplicationData'), 'Cyverex Software\\Guardian');" +
                           " [IO.Directory]::CreateDirectory($productFolder);$global:lock" +
                           " = [IO.File]::Create([IO.Path]::Combine($productFolder, '" + _LockId?.Replace("'", "''") +
                           "'), 4096, 'DeleteOnClose');");

                return true;
            }
            catch (Exception e)
            {
                // Any failure is taken to mean another process holds the lock, so it is logged at
                // Info level and returns false.
                _Logger.Info("Another process is already reading logs from " + remoteInvoke.Host + ": " +e.Message);
            }

            return false;
        }
    }
}
