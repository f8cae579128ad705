/*
 * Base for callback processors: the dispatcher calls Reset before each handler runs, so
 * Connection, Packet and RequestPacket describe only the packet being handled.
 */
namespace Alvotia.EasySocket.Common.Net
{
    public abstract class CallbackBase : IProcessor
    {
        public ServicePacket Packet;
        public ServicePacket RequestPacket;
        public ServiceConnection Connection { get; set; }
        public virtual void Reset(ServiceConnection connection, ServicePacket packet, ServicePacket request)
        {
            Connection = connection;
            RequestPacket = request;
            Packet = packet;
        }
    }
}
