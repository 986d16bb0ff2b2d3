/*
 * Manages SMB disk connections through the injected IWNetApi and turns any Win32Error it does not
 * accept into a Win32Exception. AddConnection maps a share and retries once after cancelling on a
 * credential conflict. CancelConnection removes a connection. GetSmbConnections opens an
 * enumeration of connected disk resources, reads them in batches into a 64 KB unmanaged buffer,
 * and looks up the user name of each connection.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Native;
using log4net;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    public class WNetService : IWNetService
    {
        private IWNetApi _wNetApi;
        private readonly ILog _log;

        public WNetService(ILog log, IWNetApi wNetApi)
        {
            this._log = log;
            this._wNetApi = wNetApi;
        }

        /// <summary>
        /// If the first add reports ERROR_SESSION_CREDENTIAL_CONFLICT, the existing connection is
        /// cancelled and the add is tried exactly once more. The error from the cancel is only
        /// logged, and the second add's result decides the outcome.
        /// </summary>
        public void AddConnection(string shareUncPath, string userName, string password)
        {
            this._log.Debug($"AddConnection to {shareUncPath} user {userName}");

            NETRESOURCE resource = new NETRESOURCE
            {
                Type = ResourceType.RESOURCETYPE_DISK,
                RemoteName = shareUncPath
            };

            var error = _wNetApi.WNetAddConnection(ref resource, password, userName, 0);
            if (error == Win32Error.ERROR_SESSION_CREDENTIAL_CONFLICT)
            {
                this._log.Warn($"AddConnection returns {error}");
                this._log.Debug("Trying to CancelConnection");
                error = _wNetApi.WNetCancelConnection(shareUncPath, true);
                this._log.Debug($"CancelConnection returns {error}");

                this._log.Debug("Trying to AddConnection again");
                error = _wNetApi.WNetAddConnection(ref resource, password, userName, 0);
            }

            // ERROR_ALREADY_ASSIGNED counts as success, so calling this for a path that is already
            // mapped returns without throwing.
            if (error != Win32Error.ERROR_SUCCESS &&
            Win32Error.ERROR_ALREADY_ASSIGNED != error)
            {
                throw new Win32Exception((int)error);
            }
        }

        /// <summary>
        /// No error code is tolerated here: any result other than ERROR_SUCCESS throws.
        /// </summary>
        public void CancelConnection(string shareName)
        {
            this._log.Debug($"CancelConnection");

            var error = _wNetApi.WNetCancelConnection(shareName, true);

            if (error != Win32Error.ERROR_SUCCESS)
            {
                throw new Win32Exception((int)error);
            }
        }

        public IEnumerable<SmbConnection> GetSmbConnections()
        {
            this._log.Debug($"GetSmbConnections");
            SafeHandle? handle = null;
            var result = new List<SmbConnection>();

            // The 65536-byte buffer is allocated once, reused for every batch, and freed in the
            // finally block even when a call throws.
            const uint bufferSize = 64 * 1024;
            var container = Marshal.AllocHGlobal((int)bufferSize);
            try
            {
                this._log.Debug("WNetOpenEnum");
                var error = _wNetApi.WNetOpenEnum(
                    ResourceScope.RESOURCE_CONNECTED,
                    ResourceType.RESOURCETYPE_DISK,
                    ResourceUsage.None,
                    IntPtr.Zero,
                    out handle);

                if (error != Win32Error.ERROR_SUCCESS)
                {
                    throw new Win32Exception((int)error);
                }

                while (true)
                {
                    // Count and size are passed by ref and can be overwritten by the call, so both
                    // are reset before each batch: ask for up to 10 entries in the full buffer,
                    // then loop over however many come back.
                    uint count = 10;
                    var size = bufferSize;
                    this._log.Debug("WNetEnumResource");
                    error = _wNetApi.WNetEnumResource(handle, ref count, container, ref size);
                    // ERROR_NO_MORE_ITEMS ends the enumeration normally; any other failure throws.
                    if (Win32Error.ERROR_NO_MORE_ITEMS == error)
                    {
                        break;
                    }

                    if (error != Win32Error.ERROR_SUCCESS)
                    {
                        throw new Win32Exception((int)error);
                    }

                    for (var i = 0; i < count; i++)
                    {
                        // Entry i is read from offset i * SizeOf(NETRESOURCE), so if that size is
                        // N bytes, the third entry starts at 2N.
                        NETRESOURCE resource = Marshal.PtrToStructure<NETRESOURCE>(IntPtr.Add(container, i * Marshal.SizeOf(typeof(NETRESOURCE))));
                        uint size2 = 256;
                        StringBuilder buf = new StringBuilder((int)size2);
                        this._log.Debug($"{resource.LocalName}\t{resource.RemoteName}\t'{resource.Comment}'");
                        this._log.Debug("WNetGetUser");
                        error = this._wNetApi.WNetGetUser(resource.RemoteName, buf, ref size2);
                        // A failed WNetGetUser, for example a name that does not fit the
                        // 256-character buffer, leaves UserName null and the connection is still
                        // listed.
                        var userName = error == Win32Error.ERROR_SUCCESS ? buf.ToString() : null;
                        this._log.Debug($"{resource.LocalName}\t{resource.RemoteName}\t{userName}\t'{resource.Comment}'");
                        result.Add(new SmbConnection
                        {
                            LocalName = resource.LocalName,
                            RemoteName = resource.RemoteName,
                            Comment = resource.Comment,
                            UserName = userName
                        });
                    }

                }
            }
            finally
            {
                Marshal.FreeHGlobal(container);
                // The handle is closed only if WNetOpenEnum set one.
                handle?.Close();
            }

            this._log.Debug($"Exit GetSmbConnections. Result Count: {result.Count}");

            return result;
        }
    }
}
