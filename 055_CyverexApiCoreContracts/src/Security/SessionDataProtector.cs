/*
 * Adapts a .NET DataProtector to OWIN's IDataProtector interface by passing Protect and Unprotect
 * straight through to the wrapped instance.
 */
using System.Security.Cryptography;
using Microsoft.Owin.Security.DataProtection;
using Cyverex.Graph.Common;

namespace Cyverex.Api.Core.Contracts.Security
{
    internal sealed class SessionDataProtector : IDataProtector
    {
        private readonly DataProtector _dp;

        public SessionDataProtector(DataProtector dp)
        {
            // Null is rejected up front, so the forwarding methods need no checks of their own.
            ExceptionHelper.CheckArgumentNotNull(dp, "dp");
            _dp = dp;
        }

        public byte[] Protect(byte[] userData)
        {
            return _dp.Protect(userData);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            return _dp.Unprotect(protectedData);
        }
    }
}
