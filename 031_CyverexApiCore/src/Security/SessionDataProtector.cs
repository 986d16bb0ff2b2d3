 /*
  * Adapter that exposes a System.Security.Cryptography DataProtector through the OWIN
  * IDataProtector interface, passing Protect and Unprotect straight to the wrapped instance, which
  * is its only state.
  */
 using System.IO.IsolatedStorage;
 using System.Security.Cryptography;
 using Cyverex.Graph.Common;
 using Microsoft.Owin.Security.DataProtection;
 
 namespace Cyverex.Api.Core.Security {

  internal sealed class SessionDataProtector : IDataProtector {
   public SessionDataProtector(DataProtector dp) {
    ExceptionHelper.CheckArgumentNotNull(dp, "dp");

    _dp = dp;
   }

   public byte[] Protect(byte[] userData) {
    return _dp.Protect(userData);
   }

   public byte[] Unprotect(byte[] protectedData) {
    return _dp.Unprotect(protectedData);
   }

   private readonly DataProtector _dp;
  }
 }
