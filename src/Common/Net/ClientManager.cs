/*
 * Wraps a ServiceClient so that socket callbacks, which arrive on network threads, become queued
 * actions that run only when the owner calls ProcessPackets. Connection results, disconnects,
 * network loss, received packets and the dispatcher's error and before-invoke hooks each become
 * one entry in the same queue, and a single lock guards that queue. Received packets are therefore
 * dispatched on whichever thread calls ProcessPackets.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Alvotia.EasySocket.Common.Net
{
    public class ClientManager : ISocketListener
    {
        public ServiceClient Client;
        public bool IsConnected => Client.Connection != null && Client.Connection.IsConnected;
        public ServiceConnection Connection => Client.Connection;

        public ClientEvents Events = new ClientEvents();

        /// <summary>
        /// Caps how many queued actions one ProcessPackets call runs. With 25 queued and the
        /// default of 10, three calls run 10, 10 and 5. A value of 0 or less runs none.
        /// </summary>
        public int MaxProcPacketsEachFrame = 10;

        private readonly Queue<Action> _todos = new Queue<Action>();

        public ClientManager(IPEndPoint externalIp, string serviceFile)
        {
            var sf = new ServiceFile(serviceFile);
            var p = new Protocol(sf);
            var disp = new ClientDispatcher(p);
            disp.OnError = OnHandleError;
            disp.OnBeforeInvoke = OnBeforeHandler;
            Client = new ServiceClient(externalIp, disp, this);
        }

        public ClientManager(IPEndPoint externalIp, Protocol protocol)
        {
            var disp = new ClientDispatcher(protocol);
            disp.OnError = OnHandleError;
            disp.OnBeforeInvoke = OnBeforeHandler;
            Client = new ServiceClient(externalIp, disp, this);
        }

        public virtual void Connect(IPEndPoint remote)
        {
            
            Client.Connect(remote);
        }

        public void Disconnect()
        {
            
            Client.Disconnect();
        }

        /// <summary>
        /// The lock is held while actions run, so network threads that queue in the meantime wait
        /// until the batch ends. An action that throws is logged and skipped, and the loop goes on
        /// with the next one.
        /// </summary>
        public void ProcessPackets()
        {
            lock (_todos)
            {
                int maxCount = MaxProcPacketsEachFrame;
                while (_todos.Count > 0 && maxCount-- > 0)
                {
                    try
                    {
                        var todo = _todos.Dequeue();
                        todo();
                    }
                    catch (Exception ex)
                    {
                        Log.GetLogger().ErrorFormat("ProcessPackets action error: {0}\n{1}", ex.Message,
                            ex.StackTrace);
                    }
                }
            }
        }

        public void OnConnected(IConnection connection, bool success, string message)
        {
            QueueAction(() => { Events.OnConnected?.Invoke(success, message); });
        }

        public void OnDisconnected(IConnection connection)
        {
            QueueAction(() => { Events.OnDisconnected?.Invoke(); });
        }

        public void OnPacketReceived(IConnection connection, IPacket packet)
        {
            // Dispatching is deferred like the events, so handler code runs on the ProcessPackets
            // thread and not on the receive thread.
            QueueAction(() =>
            {
                Client.Dispatcher.Dispath(connection, packet);
            });
        }

        public void OnNetworkBroken(IConnection connection)
        {
            QueueAction(() => { Events.OnNetworkBrokened?.Invoke(); });
        }

        /// <summary>
        /// Send results and socket exceptions are not queued. A lost connection still reaches
        /// Events, because the connection's teardown calls OnDisconnected.
        /// </summary>
        public void OnSendCallback(IConnection connection, IPacket packet, bool isSuccess)
        {
            
        }

        public void OnException(IConnection connection, Exception ex)
        {
            
        }

        void QueueAction(Action action)
        {
            lock (_todos)
            {
                _todos.Enqueue(action);
            }
        }

        void OnHandleError(ServiceConnection connection, ServicePacket packet)
        {
            QueueAction(() => { Events.OnError?.Invoke(packet); });
        }

        void OnBeforeHandler(ServiceConnection connection, ServicePacket packet)
        {
            QueueAction(() => { Events.OnBeforeInvokeHandler?.Invoke(packet); });
        }
    }
}
