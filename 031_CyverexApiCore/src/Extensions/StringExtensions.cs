 /*
  * Copies any character sequence into a read-only SecureString and returns null for null input; an
  * empty sequence gives an empty SecureString that is still read-only.
  */
 using System.Collections.Generic;
 using System.Diagnostics.CodeAnalysis;
 using System.Security;
 
 namespace Cyverex.Api.Core.Extensions {
  public static class StringExtensions {
   public static SecureString MakeSecure(this IEnumerable<char> inp) {
    if(inp == null) { return null; }
    SecureString ss = new SecureString();
    foreach(char c in inp)
     ss.AppendChar(c);
    ss.MakeReadOnly();
    return ss;
   }
  }
 }
