/*
 * Groups client notification hooks as public delegate fields for callers to assign: a connect
 * result with a message, a deliberate disconnect, a network loss, packet errors, and a hook before
 * invocation.
 */
namespace Alvotia.EasySocket.Common.Net
{
    public class ClientEvents
    {
        /// <summary>
        /// 连接服务器
        /// </summary>
        public OnConnectDelegate OnConnected;
        /// <summary>
        /// 断开连接(主动断开)
        /// </summary>
        public OnDisconnectDelegate OnDisconnected;
        /// <summary>
        /// 网络断线
        /// </summary>
        public OnNetworkBrokenDelegate OnNetworkBrokened;
        /// <summary>
        /// 发生错误
        /// </summary>
        public OnErrorDelegate OnError;
        /// <summary>
        /// Takes only the packet, unlike the dispatcher's OnBeforeInvoke, which is called with the
        /// connection and the packet.
        /// </summary>
        public OnBeforeInvokeDelegate OnBeforeInvokeHandler;

        public delegate void OnConnectDelegate(bool result, string message);
        public delegate void OnDisconnectDelegate();
        public delegate void OnNetworkBrokenDelegate();
        public delegate void OnErrorDelegate(ServicePacket pkg);
        public delegate void OnBeforeInvokeDelegate(ServicePacket pkg);
    }
}
