/*
 * Routes packets arriving on a client connection to callback processors. Request packets are
 * ignored. A response first goes to the callback stored for it, and reaches the command's handler
 * only when that callback has no matching Success or Error delegate. Before a handler runs, its
 * processor is reset with the connection, the packet and, for responses, the original request
 * packet. Exceptions during dispatch are logged, not rethrown.
 */
using System;

namespace Alvotia.EasySocket.Common.Net
{
    public class ClientDispatcher : Dispatcher
    {
        /// <summary>
        /// Uses CallbackBase as the processor base type; the other overload takes any base type.
        /// </summary>
        public ClientDispatcher(Protocol protocol)
            : base(protocol, typeof(CallbackBase))
        {
        }

        public ClientDispatcher(Protocol protocol, Type type)
            : base(protocol, type)
        {
        }

        public override void Dispath(IConnection conn, IPacket pkg)
        {
            var con = conn as ServiceConnection;
            var packet = pkg as ServicePacket;
            try
            {
                // Request-type packets are dropped here without logging.
                if(packet.MType== ServicePacket.MessageType.Request)
                {
                    return;
                }

                if (!con.ProcessPacket())
                    return;
                ServiceFile.Command command = Protocol.Cmd(packet.Cmd);
                ServicePacket request = null;
                if (packet.MType == ServicePacket.MessageType.Response)
                {
                    // A null result means no pending callback matched, so the response is logged
                    // and dropped.
                    var requestcb = con.RemoveCallback(packet);
                    if(requestcb==null)
                    {
                        Log.GetLogger().ErrorFormat("{0} no callback for packet id={1},cmd={2:X4}", con.RemoteEndPoint, packet.Id, packet.Cmd);
                        return;
                    }
                    // A delegate on the callback consumes the response: an error goes to Error
                    // with the error and body, a success goes to Success with the body, and the
                    // command handler is skipped.
                    if(packet.HasError&&requestcb.Error!=null)
                    {
                        requestcb.Error(packet.Error,packet.Body);
                        return;
                    }
                    if(!packet.HasError&&requestcb.Success!=null)
                    {
                        requestcb.Success(packet.Body);
                        return;
                    }
                    // Reached only when the matching delegate is null; the request packet is kept
                    // so the processor can read what was sent.
                    OnBeforeInvoke?.Invoke(con,packet);
                    request = requestcb.RequestPacket;
                }

                // Commands without a CallBackCommandHandler are skipped silently, for example when
                // CreateCommandHandler found no processor and returned null.
                var handler = command.Handler as CallBackCommandHandler;
                if (handler == null || handler.Method == null)
                {
                    return;
                }
                var processor = handler.Processor as CallbackBase;
                processor?.Reset(con, packet, request);
                InvokeHandler(handler, con, packet);
            }
            catch (Exception ex)
            {
                // Both stack traces are kept so that a wrapped exception's original location still
                // appears in the log.
                var st = ex.InnerException != null ? ex.StackTrace + "\n" + ex.InnerException.StackTrace : ex.StackTrace;
                Log.GetLogger().ErrorFormat("[Dispath] server:{0} exits pgk:{1} cmd:[{2:X4}] StackTrace:{3}, msg:{4}", con.Alias, packet.Id, packet.Cmd, st, ex.Message);
            }
        }

        /// <summary>
        /// For example, service name "Login" gives "LoginCallback".
        /// </summary>
        protected override string GetProcessorClassName(string name)
        {
            return $"{name}Callback";
        }

        /// <summary>
        /// 允许使用如下方式自定义Handler
        /// <para>OnError += delegate(ServiceConnection con,ServicePacket pkg)
        /// {
        /// if(pkg.Cmd==0x1111)
        /// {
        ///      DoSomething
        /// }}
        /// </para>
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="connection"></param>
        /// <param name="packet"></param>
        public virtual void InvokeHandler(CallBackCommandHandler handler, ServiceConnection connection, ServicePacket packet)
        {
            // Packets with an error bypass the handler and go only to OnError; with no OnError
            // subscriber they are dropped.
            if(!packet.HasError)
            {
                handler.Invoke(connection, packet);
            }
            else
            {
                OnError?.Invoke(connection, packet);
            }
        }

        protected override ICommandHandler CreateCommandHandler(ServiceFile.Command command)
        {
            // A service without a processor yields a null handler, which Dispath later skips.
            var processor = GetProcessor(command.ServiceName);
            if (processor == null)
                return null;
            return new CallBackCommandHandler(command, processor);
        }
    }
}
