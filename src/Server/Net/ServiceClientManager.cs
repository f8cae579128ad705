using System;
using System.Collections.Generic;
using System.Linq;
using Alvotia.EasySocket.Common;

namespace Alvotia.EasySocket.Server.Net {
    public class ServiceClientManager {
        /// <summary>
        /// Clients are keyed by Name. Adding a second client with the same name overwrites the map
        /// entry but leaves both in the list.
        /// </summary>
        private readonly Dictionary<string, AsyncServiceClient> _clientByName = new Dictionary<string, AsyncServiceClient>();
        public readonly List<AsyncServiceClient> _clients = new List<AsyncServiceClient>();

        public virtual void AddClient(AsyncServiceClient client) {
            lock (this) {
                _clientByName[client.Name] = client;
                _clients.Add(client);
            }
        }

        public virtual void RemoveClient(AsyncServiceClient client) {
            lock (this) {
                // The name stays mapped to a newer client that took it over.
                if (Util.GetValueOrDefault(_clientByName, client.Name) == client) {
                    _clientByName.Remove(client.Name);
                }
                _clients.Remove(client);
            }
        }

        public void EachClient(string type, Action<AsyncServiceClient> action) {
            lock (this) {
                _clients.ForEach(l => {
                    if (l.Type != type) return;
                    action(l);
                });
            }
        }

        /// <summary>
        /// Assumes every client has an AsyncServiceConnection with ServerInfo set. A client without
        /// one throws a NullReferenceException.
        /// </summary>
        public AsyncServiceClient GetClient(string name, int clusterId) {
            lock (this) {
				return _clients.Find (l => {
					var connection = l.Connection as AsyncServiceConnection;
					return l.Name == name && connection.ServerInfo.Cluster.Id == clusterId;
				});
            }
        }

        public AsyncServiceClient GetClient(string name) {
            lock (this) {
                return Util.GetValueOrDefault(_clientByName, name);
            }
        }

        public virtual void DisconnectClients() {
            lock (this) {
                // The list is copied first so that Disconnect callbacks that remove clients do not
                // break the enumeration; it also holds clients whose name a newer one took over.
                foreach (var client in _clients.ToList()) {
                    client.Disconnect();
                }
            }
        }
    }
}
