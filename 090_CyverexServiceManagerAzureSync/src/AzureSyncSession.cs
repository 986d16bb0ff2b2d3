namespace Cyverex.ServiceManager.AzureSync
{
    using System;
    using Cyverex.ServiceManager.PowerShell.Contracts;

    /// <summary>
    /// Represents an azure sync session.
    /// </summary>
    internal class AzureSyncSession : IDisposable
    {
        /// <summary>
        /// Age limit for the session, measured from CreationTime; a session reports IsOutDated only
        /// once strictly more than thirty minutes have passed.
        /// </summary>
        private static TimeSpan absoluteTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// This field is never assigned in this class, so it stays null here.
        /// </summary>
        private Action<AzureSyncSession> deallocator;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureSyncSession"/> class.
        /// </summary>
        /// <param name="shellSession">The shell session.</param>
        /// <param name="invoke">The remote invoker.</param>
        /// <param name="hostName">The host name.</param>
        internal AzureSyncSession(IShellSession shellSession, IRemoteInvoke invoke, string hostName)
        {
            // UTC is used so the age check in IsOutDated is unaffected by local clock or
            // daylight-saving changes.
            this.CreationTime = DateTime.UtcNow;
            this.ShellSession = shellSession;
            this.HostName = hostName;
            this.Invoke = invoke;
        }

        /// <summary>
        /// Gets the interactive shell session.
        /// </summary>
        internal IShellSession ShellSession { get; private set; }

        /// <summary>
        /// Gets the workflow invoker.
        /// </summary>
        internal IRemoteInvoke Invoke { get; }

        /// <summary>
        /// Gets the creation time of this remote session.
        /// </summary>
        internal DateTime CreationTime { get; }

        /// <summary>
        /// Gets a value indicating whether this session is allocated.
        /// </summary>
        internal bool IsAllocated => this.UseCount != 0;

        /// <summary>
        /// Gets a value indicating whether this session is outdated.
        /// </summary>
        internal bool IsOutDated => (DateTime.UtcNow - this.CreationTime) > absoluteTimeout;

        /// <summary>
        /// Gets or sets the number of uses.
        /// </summary>
        internal int UseCount { get; set; }

        /// <summary>
        /// Gets host name.
        /// </summary>
        internal string HostName { get; }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // The remote invoke is released before the shell session it was created from. Nulling
            // the reference after disposal makes a second Dispose call a no-op, because the
            // null-conditional skips an already released shell.
            if (this.ShellSession != null)
            {
                this.Invoke?.Dispose();
            }

            this.ShellSession?.Dispose();
            this.ShellSession = null;
        }
    }
}
