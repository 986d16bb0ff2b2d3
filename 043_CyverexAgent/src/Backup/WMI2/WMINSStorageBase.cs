using System.Collections.Generic;
using System;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace Cyverex.Agent.Backup.WMI2
{
    /// <summary>
    /// Base object for scoping WMI requests to the Storage namespace
    /// </summary>
    public abstract class WmiNsStorageBase : IDisposable
    {

        /// <summary>
        /// Storage Namespace
        /// </summary>
        public const string Namespace = "ROOT/Microsoft/Windows/Storage";


        /// <summary>
        /// Dispose the object
        /// </summary>
        protected abstract void Dispose(bool disposing);


        /// <summary>
        /// Retrieve a wrapped CimSession
        /// </summary>
        protected CimSession Session => this._session.Value;

        /// <summary>
        /// Run a Wql query against a WMI instance
        /// </summary>
        /// <param name="session">Session with the WMI Server</param>
        /// <param name="query">Wql query</param>
        /// <returns>Collection of instances</returns>
        public static IEnumerable<CimInstance> QueryWmi(CimSession session, string query)
        {
            // Every query is scoped to the storage namespace; the enumeration is lazy, so results
            // stream from the session when enumerated.
            return session.QueryInstances(WmiNsStorageBase.Namespace, "WQL", query);
        }

        /// <summary>
        /// Query WMI
        /// </summary>
        /// <param name="query">Wql query</param>
        /// <returns>Collection of WMI instances</returns>
        public IEnumerable<CimInstance> QueryWmi(string query)
        {
            // Creates the shared session on first use, so a wrapper whose properties are never
            // read never opens a session.
            return WmiNsStorageBase.QueryWmi(this._session.Value, query);
        }

        /// <summary>
        /// Dispose the object
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close the WMI Session
        /// </summary>
        protected void CloseSession()
        {
            // A session that was never created is not forced into existence just to be disposed;
            // after this, _session is null and any later Session access throws.
            if (_session != null && _session.IsValueCreated)
            {
                _session.Value?.Dispose();
                _session = null;
            }
        }

        /// <summary>
        /// Lazy loaded Session
        /// </summary>
        private Lazy<CimSession> _session = new Lazy<CimSession>(() => CimSession.Create(null));

        #region Constructors

        /// <summary>
        /// Protected constructor
        /// </summary>
        protected WmiNsStorageBase()
        {
        }
        #endregion Constructors

    }
}
