 /*
  * Keeps ClientInfo records in memory, keyed by Id with case-insensitive ordinal matching, and
  * remembers the one record passed to SetMicrosoftAccountClient. GetClient returns null for a null
  * or unknown id.
  */
 using Cyverex.Graph.Common;
 using System;
 using System.Collections.Generic;
 using System.Security.Cryptography;
 
 namespace Cyverex.Api.Core.Clients {

  public sealed class ClientCache {
   public ClientCache() {
   }

   public void Add(ClientInfo client) {
    ExceptionHelper.CheckArgumentNotNull(client, "client");

    // Dictionary.Add throws when the Id is null, or when it duplicates a stored key ignoring case,
    // for example "App" after "app".
    _clients.Add(client.Id, client);
   }

   public void SetMicrosoftAccountClient(ClientInfo client) {
    ExceptionHelper.CheckArgumentNotNull(client, "client");

    MicrosoftAccountClient = client;
    _clients[client.Id] = client;
   }

   public ClientInfo GetClient(string id) {
    if(id == null) { return null; }

    ClientInfo client;
    _clients.TryGetValue(id, out client);
    return client;
   }

   private readonly Dictionary<string, ClientInfo> _clients = new Dictionary<string, ClientInfo>(StringComparer.OrdinalIgnoreCase);
   public ClientInfo MicrosoftAccountClient { get; private set; }
  }
 }
