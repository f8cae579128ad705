/*
 * Declares the contracts the socket layer is built on. A connection reports its life cycle, send
 * results, errors and received packets to an ISocketListener. It turns packets into byte segments
 * and back through IPacket or IProtocol, and hands decoded packets to an IDispatcher. IClient
 * covers the outbound connect and disconnect.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Alvotia.EasySocket.Common.Net
{
    // 套接字事件中心
    public delegate void DisconnectedHandler(IConnection connection);

    /// <summary>
    /// Callbacks a connection raises to its owner, each passing the connection so one listener can
    /// serve many connections.
    /// </summary>
    public interface ISocketListener
    {
        void OnNetworkBroken(IConnection connection);
        // 消息发送回调
        void OnSendCallback(IConnection connection, IPacket packet,bool isSuccess);
        void OnException(IConnection connection, Exception ex);
        void OnConnected(IConnection connection, bool success, string message);
        void OnDisconnected(IConnection connection);
        void OnPacketReceived(IConnection connection, IPacket packet);
    }

    public interface IClient
    {
        IPEndPoint Remote { get; }
      void Connect(IPEndPoint remote);
        void Disconnect();
    }

    /// <summary>
    /// One live socket session: raw bytes enter through OnReceived, packets leave through
    /// SendAsync, and Start must run before anything is received.
    /// </summary>
    public interface IConnection
    {
        event DisconnectedHandler OnDisconnectedHandler;
        EndPoint Local { get; }
        EndPoint Remote { get; }
        // 通信回话可带当前用户的标识的资料，提升管理距和性能，类似封包扩展项
        object UserData { get; set; }
        bool SendAsync(IPacket packet);
        // 数据就绪，来自Top层 -- Cannel扔进缓冲区-》TCP解包，扔进缓冲区-》Channel解包，扔进队列
        void OnReceived(byte[] buff, int offset, int size);
        // 启动接收
        void Start();
        // 终止连接
        void Close();
    }

    public interface ICommandHandler
    {
        System.Reflection.MethodInfo Method { get; set; }
        Type Class { get; set; }
    }

   
    /// <summary>
    /// Codec that works on a whole frame: it builds an IPacket from a byte range and splits a
    /// packet into segments for a gathered send.
    /// </summary>
    public interface IProtocol
    {
        IPacket Deserialize(byte[] data, int offset, int size);
        List<ArraySegment<byte>> Serialize(IPacket packet);
    }

    public interface IPacket
    {
        /// <summary>
        /// 打包所有要发送的字节信息，供发送线程发送数据
        /// </summary>
        List<ArraySegment<byte>> Serialize();

        /// <summary>
        /// 解包，数据基本上就绪了
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        void Deserialize(byte[] buf, int offset, int size);
        object Body { get; set; }
    }

    /// <summary>
    /// Marker for the classes a dispatcher creates per service: XxxService and XxxCallback.
    /// </summary>
    public interface IProcessor
    {
    }

    /// <summary>
    /// Routes one decoded packet from a connection to the code that handles its command.
    /// </summary>
    public interface IDispatcher
    {
        void Dispath(IConnection connection, IPacket packet);
    }
}
