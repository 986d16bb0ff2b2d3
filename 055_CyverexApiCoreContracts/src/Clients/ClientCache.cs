using System;
using System.Collections.Generic;
using Cyverex.Graph.Common;

namespace Cyverex.Api.Core.Contracts.Clients
{
    /// <summary>
    /// Cache of registered clients.
    /// </summary>
    public sealed class ClientCache
    {
        /// <summary>
        /// Client ids are matched case-insensitively.
        /// </summary>
        private readonly Dictionary<string, ClientInfo> _clients = new Dictionary<string, ClientInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientCache"/> class.
        /// </summary>
        public ClientCache()
        {
        }

        /// <summary>
        /// Adds the specified client.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <exception cref="System.ArgumentNullException">client</exception>
        public void Add(ClientInfo client)
        {
            ExceptionHelper.CheckArgumentNotNull(client, "client");

            // Add throws on a duplicate id or a null id.
            _clients.Add(client.Id, client);
        }

        /// <summary>
        /// Sets the microsoft account client.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <exception cref="System.ArgumentException">Microsoft client info can not be null.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">client</exception>
        public void SetMicrosoftAccountClient(ClientInfo client)
        {
            ExceptionHelper.CheckArgumentNotNull(client, "client");

            MicrosoftAccountClient = client;
            // Indexer assignment replaces any client already stored under this id instead of
            // throwing.
            _clients[client.Id] = client;
        }


        /// <summary>
        /// Gets the client.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>clientinfo</returns>
        public ClientInfo GetClient(string id)
        {
            // Null ids return null because the dictionary lookup would throw on a null key.
            if (id == null)
            {
                return null;
            }
            ClientInfo client;
            _clients.TryGetValue(id, out client);
            return client;
        }

        /// <summary>
        /// Gets the microsoft account client.
        /// </summary>
        /// <value>
        /// The microsoft account client.
        /// </value>
        public ClientInfo MicrosoftAccountClient { get; private set; }
    }
}
