 /*
  * Each call builds a new DPAPI-backed protector with its own purpose (access token, Windows auth
  * code or refresh token) and wraps it in SessionDataProtector for OWIN; the distinct purposes
  * stop data protected for one kind from being unprotected as another.
  */
 using Cyverex.Graph.Common;
 using Microsoft.Owin.Security.DataProtection;
 using System.IO.IsolatedStorage;
 using System.Security.Cryptography;
 
 namespace Cyverex.Api.Core.Security {
  public sealed class DataProtectors {
   public static IDataProtector GetAccessTokenProtector() {
    return new SessionDataProtector(new DpapiDataProtector("Cyverex.Api", "Access_Token", "v1"));
   }

   public static IDataProtector GetWinAuthCodeProtector() {
    return new SessionDataProtector(new DpapiDataProtector("Cyverex.Api", "Win_Auth_Code", "v1"));
   }

   public static IDataProtector GetRefreshTokenProtector() {
    return new SessionDataProtector(new DpapiDataProtector("Cyverex.Api", "Refresh_Token", "v1"));
   }
  }
 }
