/*
 * Holds the two dispatchers. ServerDispatcher runs incoming requests through ServiceBase
 * processors and either answers them, returns an error, or parks them when no result is ready yet.
 * ServerClientDispatcher handles packets arriving on outbound links. For a packet about an end
 * user, it finds that user's connection and parked request so the callback can answer the user.
 */
using System;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;
using EasySocket.Common.Net;

namespace Alvotia.EasySocket.Server.Net
{
    /// <summary>
    /// Packets whose UserId differs from the link connection's Id concern an end user of this
    /// server rather than the link itself.
    /// </summary>
    public class ServerClientDispatcher : ClientDispatcher
    {
        public ServiceServer Server;
        public ServerClientDispatcher(Protocol protocol, ServiceServer server)
            : base(protocol, typeof(ServerCallbackBase))
        {
            this.Server = server;
        }

        public override void InvokeHandler(CallBackCommandHandler handler, ServiceConnection connection, ServicePacket packet)
        {
            if (connection.Id != packet.UserId)
            {
                ServerCallbackBase callback = handler.Processor as ServerCallbackBase;

                ServiceConnection userCnn = Server.GetConnection(packet.UserId);
                // If the user has disconnected, the packet is dropped without calling any handler.
                if (userCnn == null)
                {
                    Log.GetLogger().ErrorFormat("[Handler] server:{0} exits pgk:{1} cmd:[{2:X4}] player:{3} not find", connection.Alias, packet.Id, packet.Cmd, packet.UserId);
                    return;
                }
                callback.UserConnection = userCnn;
                // Cleared first so that a request parked for an earlier packet is never answered
                // by mistake.
                callback.UserCachedPacket = null;

                if (packet.MType == ServicePacket.MessageType.Response)
                {
                    // Looks up the request that ServerDispatcher parked on the user's connection
                    // with AddCachedPkg when the service returned no immediate result.
                    ServicePacket cachedPkg = userCnn.GetCachedPkg(packet);
                    if (cachedPkg != null)
                    {
                        callback.UserCachedPacket = cachedPkg;
                        Server.BeforeResponseClient(userCnn as AsyncServiceConnection, cachedPkg);

                        if (packet.HasError)
                        {
                            // An error from the other server goes straight back to the user, and
                            // the callback handler is skipped.
                            callback.ResponseToPlayer(packet.Error, packet.BodyDesc);
                            return;
                        }
                    }
                    else
                    {
                        // error
                        Log.GetLogger().ErrorFormat("[Cached] server:{0} exits pgk:{1} cmd:[{2:X4}] plyer:{3} not find", connection.Alias, packet.Id, packet.Cmd, packet.UserId);
                    }
                }
            }

            // Reached for link-level packets and for user packets not handled above. Error packets
            // go only to OnError, or nowhere if it is unset.
            if (!packet.HasError)
            {
                handler.Invoke(connection, packet);
            }
            else if (OnError != null)
            {
                OnError(connection, packet);
            }
        }
    }

    /// <summary>
    /// Dispatches requests from connected peers to processors that derive from ServiceBase, loaded
    /// from the configured processor assembly.
    /// </summary>
    public class ServerDispatcher : Dispatcher
    {
        public ServiceServer Server;
        public ServerDispatcher(Protocol protocol, ServiceServer server)
            : base(protocol, typeof(ServiceBase))
        {
            this.Server = server;
            this.ProcessorAssembly = Config.Instance.ProcessorAssembly;
        }

        public override void Dispath(IConnection connection, IPacket packet)
        {
            Dispath(connection as AsyncServiceConnection, packet as ServicePacket);
        }

        protected override string GetProcessorClassName(string name)
        {
            // A service named "Login" is looked up as class "LoginService".
            return string.Format("{0}Service", name);
        }

        protected override ICommandHandler CreateCommandHandler(ServiceFile.Command command)
        {
            // With no processor the command gets no handler, and requests for it are answered with
            // NotFindPkgHandler.
            IProcessor processor = GetProcessor(command.ServiceName);
            if (processor == null)
                return null;
            return new ServiceCommandHandler(command, processor);
        }

        protected void ResponseErrToConnction(AsyncServiceConnection connection, ServicePacket packet, ushort error, string detail = null)
        {
            connection.Response(packet, error, detail);
        }
        protected void ResponseToConnction(AsyncServiceConnection connection, ServicePacket packet, object obj)
        {
            connection.Response(packet, obj);
        }

        /// <summary>
        /// Runs a request through these steps: connection gate, auth check in BeforeDispath,
        /// handler lookup, processor reset, invoke, then reply. Non-request packets and those the
        /// connection declines are dropped silently. Any exception becomes a RuntimeException
        /// response carrying the exception message.
        /// </summary>
        protected virtual void Dispath(AsyncServiceConnection connection, ServicePacket packet)
        {
            try
            {
                if (packet.MType != ServicePacket.MessageType.Request)
                    return;
                if (!connection.ProcessPacket())
                    return;

                ServiceFile.Command command = Protocol.Cmd(packet.Cmd);

                if (!Server.BeforeDispath(connection, packet))
                {
                    Log.GetLogger().ErrorFormat("Dispath::Request invalid command 0X{0:X4} before authed, remote:{1}", packet.Cmd, connection.RemoteEndPoint);
                    ResponseErrToConnction(connection, packet, ErrorCodes.IsNotAuthed, "can not send command before authed");
                    return;
                }

                ServiceCommandHandler handler = command.Handler as ServiceCommandHandler;
                if (handler == null || handler.Method == null)
                {
                    ResponseErrToConnction(connection, packet, ErrorCodes.NotFindPkgHandler, string.Format("can not find command: 0X{0:X4} handler", packet.Cmd));
                    return;
                }

                ServiceBase proc = handler.Processor as ServiceBase;
                // The same processor instance serves every call of its handler, so Reset replaces
                // the previous call's packet, connection and Detail.
                proc.Reset(connection, packet);

                object obj = null;
                ushort error = handler.Invoke(connection, packet, out obj);
                if (error != 0)
                {
                    // Detail, which the service may set during the call, is sent with the error
                    // code.
                    ResponseErrToConnction(connection, packet, error, proc.Detail);
                    return;
                }
                if (obj == null && command.NeedResponse)
                {
                    // A null result for a command that needs a response parks the request on the
                    // connection. It is answered later, through ServerCallbackBase, once another
                    // server replies.
                    connection.AddCachedPkg(packet);
                    return;
                }
                if (command.NeedResponse)
                    ResponseToConnction(connection, packet, obj);
            }
            catch (Exception ex)
            {
                // Joins the inner exception's stack trace so reflection-wrapped handler failures
                // keep their origin.
                string trace = ex.InnerException != null ? ex.StackTrace + "\n" + ex.InnerException.StackTrace : ex.StackTrace;
                Log.GetLogger().ErrorFormat("Dispatch:{0} exception:{1} StackTrace:{2}", packet, ex.Message, trace);

                ResponseErrToConnction(connection, packet, ErrorCodes.RuntimeException, ex.Message);
            }
        }
    }
}
