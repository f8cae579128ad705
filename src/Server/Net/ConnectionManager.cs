/*
 * Indexes live connections by remote address and by numeric id, and groups connections registered
 * as servers by ServerInfo.Type. Every member locks the manager. Because the lock is re-entrant,
 * Add, Remove and AddClient call one another freely. AddClient turns a connection into a typed
 * client, re-keying it under the id from its ServerLoadInfo. Remove also drops a connection from
 * its type group.
 */
using System;
using System.Collections.Generic;
using Alvotia.EasySocket.Common;

namespace Alvotia.EasySocket.Server.Net {
    public class ConnectionManager {
        private readonly Dictionary<string, AsyncServiceConnection> _connectionByAddress =
            new Dictionary<string, AsyncServiceConnection>();

        private readonly Dictionary<long, AsyncServiceConnection> _connectionById =
            new Dictionary<long, AsyncServiceConnection>();

        private readonly CycleCounter _connectionId = new CycleCounter(1000000000, 0xFFFFFFFFL);

        private readonly Dictionary<string, TypedConnections> _typedClients =
            new Dictionary<string, TypedConnections>();

        public int Count {
            get {
                lock (this) {
                    // Counts the id map, so ordinary clients and server connections are both
                    // included.
                    return _connectionById.Count;
                }
            }
        }

        public long NextConnectionId() {
            return _connectionId.Next;
        }

        public void Add(AsyncServiceConnection connection) {
            lock (this) {
                AsyncServiceConnection oldConnection;
                // An existing entry with the same id is evicted first, as ResetConnectionId does. If
                // a different connection already holds the address, the Dictionary.Add on the
                // address throws.
                if (_connectionById.TryGetValue(connection.Id, out oldConnection)) {
                    Remove(oldConnection);
                    // Id is zeroed only after Remove, because Remove looks the connection up by
                    // its current Id.
                    oldConnection.Id = 0;
                }

                string address = connection.RemoteEndPoint;
                // The address is added before the id, so a duplicate address throws before the id
                // map changes, though an evicted old entry stays removed.
                _connectionByAddress.Add(address, connection);
                _connectionById.Add(connection.Id, connection);
            }
        }

        /// <summary>
        /// Evicts whichever connection holds the target id, removes this one under its current id
        /// and address, then re-adds it under the new id. Example: resetting to 42 while another
        /// connection holds 42 removes that connection and sets its Id to 0. Add does not restore
        /// type groups, so a server connection reset this way is no longer listed in _typedClients.
        /// </summary>
        public void ResetConnectionId(AsyncServiceConnection connection, long id) {
            lock (this) {
                AsyncServiceConnection old;
                if (_connectionById.TryGetValue(id, out old)) {
                    Remove(old);
                    old.Id = 0;
                }

                Remove(connection);
                connection.Id = id;
                Add(connection);
            }
        }

        public bool Remove(AsyncServiceConnection connection) {
            lock (this) {
                // The type group is dropped first, using ServerInfo.Type while it is still set.
                RemoveClient(connection);

                _connectionByAddress.Remove(connection.RemoteEndPoint);
                // The result reports only whether the id entry existed; the address removal result
                // is ignored.
                return _connectionById.Remove(connection.Id);
            }
        }

        public AsyncServiceConnection GetConnection(long id) {
            lock (this) {
                AsyncServiceConnection connection;
                if (_connectionById.TryGetValue(id, out connection)) {
                    return connection;
                }

                return null;
            }
        }

        public AsyncServiceConnection GetConnection(string address) {
            lock (this) {
                AsyncServiceConnection connection;
                if (_connectionByAddress.TryGetValue(address, out connection)) {
                    return connection;
                }

                return null;
            }
        }

        /// <summary>
        /// The action runs under the lock; calling Add or Remove from it would change the
        /// dictionary being enumerated and throw.
        /// </summary>
        public void EachConnection(Action<AsyncServiceConnection> action) {
            lock (this) {
                foreach (var kv in _connectionById) {
                    action(kv.Value);
                }
            }
        }

        /// <summary>
        /// Only the maps are emptied; the connections keep their Id and ServerInfo.
        /// </summary>
        public void Clear() {
            lock (this) {
                _connectionById.Clear();
                _connectionByAddress.Clear();
                _typedClients.Clear();
            }
        }

        /**-----------------管理客户端-----------------------------------------------------------*/

        private void RemoveClient(AsyncServiceConnection connection) {
            lock (this) {
                if (connection.ServerInfo == null) {
                    return; //是一个普通的客户端
                }

                TypedConnections clients;
                if (_typedClients.TryGetValue(connection.ServerInfo.Type, out clients)) {
                    clients.Remove(connection);
                }

                Log.GetLogger().InfoFormat("remove client {0}/{1} total:{2}",
                                                    connection.Alias,
                                                    connection.ServerInfo.Name, _connectionById.Count);
            }
        }

        public void AddClient(AsyncServiceConnection connection, ServerLoadInfo info) {
            lock (this) {
                // Removing first clears the old id, the address and any earlier type group, so
                // registering the same connection twice leaves no duplicate.
                Remove(connection);

                connection.Id = info.Id;
                connection.ServerInfo = info;
                // Example alias: the remote endpoint, then the cluster id and server name in
                // parentheses, such as "host:port/(3)-(game1)".
                connection.Alias = string.Format("{0}/({1})-({2})", connection.RemoteEndPoint,
                                                 info.Cluster.Id,
                                                 info.Name);
                Add(connection);

                TypedConnections clients;
                if (!_typedClients.TryGetValue(info.Type, out clients)) {
                    // Groups are created on first use and stay in place even after they empty.
                    _typedClients[info.Type] = clients = new TypedConnections();
                }

                clients.Add(connection);
                Log.GetLogger().InfoFormat("add client {0}/{1} total:{2}", connection.Alias, info.Name,
                                                    _connectionById.Count);
            }
        }

        /// <summary>
        /// Returns null when the type is unknown or its least-loaded member cannot take
        /// occupiedLoad; a successful pick raises that member's Load.
        /// </summary>
        public AsyncServiceConnection SelectClient(string type, int occupiedLoad = 1) {
            lock (this) {
                TypedConnections clients;
                if (_typedClients.TryGetValue(type, out clients)) {
                    return clients.Select(occupiedLoad);
                }

                return null;
            }
        }

        public int GeTypedClientCount(string type) {
            lock (this) {
                TypedConnections clients;
                if (_typedClients.TryGetValue(type, out clients)) {
                    return clients.Clients.Count;
                }

                return 0;
            }
        }

        public void EachTypedClient(string type, Action<AsyncServiceConnection> action) {
            lock (this) {
                TypedConnections clients;
                if (_typedClients.TryGetValue(type, out clients)) {
                    foreach (var client in clients.Clients) {
                        action(client);
                    }
                }
            }
        }

        public AsyncServiceConnection RandomClient(string type) {
            lock (this) {
                TypedConnections clients;
                if (_typedClients.TryGetValue(type, out clients)) {
                    return Util.RandomItem(clients.Clients);
                }

                return null;
            }
        }

        public void EachClient(Action<AsyncServiceConnection> action) {
            lock (this) {
                foreach (var kv in _typedClients) {
                    foreach (var client in kv.Value.Clients) {
                        action(client);
                    }
                }
            }
        }

        /// <summary>
        /// MaxLoad keeps the highest load seen, while Capacity is overwritten each time. Example:
        /// MaxLoad 80 and a new load of 50 leaves MaxLoad at 80.
        /// </summary>
        public bool SetLoad(AsyncServiceConnection connection, int load, int capcity) {
            lock (this) {
                if (connection.ServerInfo == null) {
                    return false; //是普通客户端
                }

                connection.ServerInfo.Load = load;
                connection.ServerInfo.MaxLoad = Math.Max(connection.ServerInfo.MaxLoad, load);
                connection.ServerInfo.Capacity = capcity;

                return true;
            }
        }
    }
}
