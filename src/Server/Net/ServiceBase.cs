/*
 * Base for request processors. ServerDispatcher calls Reset before each call to set the current
 * packet and connection and clear Detail. Detail is sent as error text when the handler returns a
 * nonzero code.
 */
using Alvotia.EasySocket.Common.Net;

namespace Alvotia.EasySocket.Server.Net
{
    public abstract class ServiceBase : IProcessor
    {
        public string Detail { get; set; }
        public ServicePacket Packet { get; set; }
        public AsyncServiceConnection Connection { get; set; }

        public virtual void Reset(AsyncServiceConnection connection, ServicePacket packet)
        {
            this.Packet = packet;
            this.Connection = connection;
            this.Detail = null;
        }

        /// <summary>
        /// Carries the current request's UserId and packet Id, so the other server's reply can be
        /// routed back to this user and matched to the parked request.
        /// </summary>
        public bool SendToServer(string serverName, string cmd, object obj)
        {
            return ServerManager.SendToServer(serverName, cmd, obj, Packet.UserId, Packet.Id);
        }

        /// <summary>
        /// Forwards the current request packet as received.
        /// </summary>
        public bool SendToServer(string serverName)
        {
            return ServerManager.SendToServer(serverName, Packet);
        }
    }
}
