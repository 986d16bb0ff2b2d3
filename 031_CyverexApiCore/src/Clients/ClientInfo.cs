 /*
  * Plain holder for a client's Id, Secret and URL list; Urls has no setter, so callers add to the
  * single list created with the object.
  */
 using System.Collections.Concurrent;
 using System.Collections.Generic;
 using System.Security.Cryptography;
 
 namespace Cyverex.Api.Core.Clients {

  public sealed class ClientInfo {
   public string Id {
    get;
    set;
   }

   public string Secret {
    get;
    set;
   }

   public List<string> Urls {
    get {
     return _urls;
    }
   }

   private readonly List<string> _urls = new List<string>();
  }
 }
