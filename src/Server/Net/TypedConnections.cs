/*
 * Holds the connections of one server type and hands out the least-loaded one that still has room.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvotia.EasySocket.Server.Net
{
	public class TypedConnections
	{
        public List<AsyncServiceConnection> Clients = new List<AsyncServiceConnection>();

        public AsyncServiceConnection Select(int occupiedLoad)
        {
            if (Clients.Any())
            {
                // Sorts in place, so callers enumerating Clients see it ordered by ascending Load.
                Clients.Sort((l, r) => l.ServerInfo.Load - r.ServerInfo.Load);

                var info = Clients[0];
                // Only the least-loaded entry is tried. Example: loads 3 and 9, first capacity 5,
                // occupiedLoad 2 gives 3 + 2 = 5 <= 5, so it is chosen and its Load becomes 5.
                if (info.ServerInfo.Load + occupiedLoad <= info.ServerInfo.Capacity)
                {
                    info.ServerInfo.Load += occupiedLoad;
                    return info;
                }
            }

            return null;
        }


        public void Add(AsyncServiceConnection connection)
        {
            Clients.Add(connection);
        }

        public void Remove(AsyncServiceConnection connection)
        {
            Clients.Remove(connection);
        }

    }
}
