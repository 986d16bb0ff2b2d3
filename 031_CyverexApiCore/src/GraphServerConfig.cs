 /*
  * Mutable settings record holding an authority, a main endpoint and a list of alternate
  * endpoints; the list is created once and can only be edited in place.
  */
 using Cyverex.Graph.Common;
 using System.Collections.Generic;
 using System.Security.Principal;
 
 namespace Cyverex.Api.Core {

  public sealed class GraphServerConfig {
   public string Authority {
    get;
    set;
   }

   public string Endpoint {
    get;
    set;
   }

   public List<string> AlternateEndpoints {
    get {
     return _alternateEndpoints;
    }
   }

   private readonly List<string> _alternateEndpoints = new List<string>();
  }
 }
