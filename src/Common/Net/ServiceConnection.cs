/*
 * Adds request and response handling on top of a plain connection, using the Dispatcher's Protocol
 * to look up commands by name or id. Outgoing requests for commands that declare an output get a
 * RequestCallback and a timer, stored under the key "userId|packetId". A matching response or the
 * timer removes that entry again through RemoveCallback. Incoming requests can be parked in a
 * cache under the same key until Response sends the answer and drops them. Both dictionaries are
 * locked on their own instance because timers and socket callbacks can touch them from other
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using EasySocket.Common.Net;

namespace Alvotia.EasySocket.Common.Net
{
    public class ServiceConnection : Connection
    {
        public Dispatcher Dispatcher;
        /// <summary>
        /// Requests kept until answered, keyed by GetCallbackKey; for example, user 42 with packet
        /// 7 gives "42|7".
        /// </summary>
        private readonly Dictionary<string, ServicePacket> _cachedPkgs = new Dictionary<string, ServicePacket>();
        /// <summary>
        /// Pending outgoing requests waiting for a response or a timeout, keyed like _cachedPkgs.
        /// </summary>
        private readonly Dictionary<string, RequestCallback> _callbacks = new Dictionary<string, RequestCallback>();

        public ServiceConnection(Socket socket, ISocketListener socketListener, Dispatcher dispatcher)
            : base(socket, socketListener)
        {
            Dispatcher = dispatcher;
        }

        protected Protocol Protocol { get { return Dispatcher.Protocol; } }

        /// <summary>
        /// Counts received packets still queued plus cached requests not yet answered.
        /// </summary>
        public int PendingPacketCout()
        {
            lock (ReceivedQueue)
            {
                return ReceivedQueue.Count + _cachedPkgs.Count;
            }
        }

        public bool ProcessPacket()
        {
            return true;
        }

        public bool EnqueueReceivedQueue(IPacket packet)
        {
            return true;
        }

        /// <summary>
        /// Deserialize failures, such as an unknown body type, are caught and logged here, so a bad
        /// frame is dropped and the connection stays up.
        /// </summary>
        public override void OnPacketReceived(byte[] data, int offset, int size)
        {
            try
            {
                ServicePacket packet = Protocol.Deserialize(data, offset, size) as ServicePacket;
                Log.GetLogger().InfoFormat("{0} {1}", Alias, packet);
                EnqueueReceivedQueue(packet);
                Listener.OnPacketReceived(this,packet);
            }
            catch (Exception ex)
            {
                Log.GetLogger().ErrorFormat("{0} Deserialize error:{1}", Alias, ex.Message);
            }
        }

        public T GetData<T>()
        {
            return (T)UserData;
        }

        public void SetData(object data)
        {
            UserData = data;
        }


        /// <summary>
        /// A second packet with the same user and packet id overwrites the first.
        /// </summary>
        public void AddCachedPkg(ServicePacket packet)
        {
            lock (_cachedPkgs)
            {
                _cachedPkgs[GetCallbackKey(packet.UserId, packet.Id)] = packet;
            }
        }

        private void RemoveCachedPkg(ServicePacket packet)
        {
            lock (_cachedPkgs)
            {
                _cachedPkgs.Remove(GetCallbackKey(packet.UserId, packet.Id));
            }
        }

        // action thread-safe
        public ServicePacket GetCachedPkg(ServicePacket packet)
        {
            lock (_cachedPkgs)
            {
                return Util.GetValueOrDefault(_cachedPkgs, GetCallbackKey(packet.UserId, packet.Id), null);
            }
        }

        /// <summary>
        /// The user id is part of the key, so two users may use the same packet id without a clash.
        /// </summary>
        private string GetCallbackKey(long userId, ushort pkgId)
        {
            return string.Format("{0}|{1}", userId, pkgId);
        }

        private void AddCallBack(ServicePacket pkg,long timeout)
        {
            long timerid = TimerManager.Instance.AddDelay(timeout, RequestTimeoutCb,pkg);
            string key = GetCallbackKey(pkg.UserId, pkg.Cmd);
            lock (_callbacks)
            {
                _callbacks.Add(key, new RequestCallback(timerid,  pkg));
            }
        }

        /// <summary>
        /// Dictionary.Add throws if a callback with the same user and packet id is still pending.
        /// The new timer is removed before that.
        /// </summary>
        private void AddCallBack(ServicePacket pkg, long timeout, Action<object> success, Action<ushort, object> error)
        {
            long timerid = TimerManager.Instance.AddDelay(timeout, RequestTimeoutCb, pkg);
            string key = GetCallbackKey(pkg.UserId, pkg.Id);
            lock (_callbacks)
            {
                if (_callbacks.ContainsKey(key)) TimerManager.Instance.Remove(timerid);
                _callbacks.Add(key, new RequestCallback( timerid, success, error, pkg));
            }
        }

        /// <summary>
        /// Pending request: the timer to cancel, the request that started it, and optional
        /// delegates for the answer.
        /// </summary>
        public class RequestCallback
        {
            public Action<object> Success;
            public Action<ushort, object> Error;
            public long TimerId;
            public ServicePacket RequestPacket;

            public RequestCallback(long timerId, ServicePacket request)
            {
                TimerId = timerId;
                RequestPacket = request;
            }

            public RequestCallback(long timerId, Action<object> success, Action<ushort,object> error, ServicePacket request)
            {
                TimerId = timerId;
                Success = success;
                Error = error;
                RequestPacket = request;
            }
        }

        /// <summary>
        /// On timeout the request packet itself is turned into a Response with RequestTimeout and
        /// an empty body. It is then handed to the listener as if received. Because it keeps its
        /// user and packet id, RemoveCallback can find and clear its entry.
        /// </summary>
        private void RequestTimeoutCb(object data1,object data2 = null)
        {
            var packet = data1 as ServicePacket;
            if (packet != null)
            {
                packet.MType = ServicePacket.MessageType.Response;
                packet.Error = ErrorCodes.RequestTimeout;
                packet.Body = "";
                EnqueueReceivedQueue(packet);
                Listener.OnPacketReceived(this, packet);
            }
        }

        /// <summary>
        /// Only Response packets are matched. A hit removes the entry and cancels its timer, so the
        /// timeout cannot fire as well. A miss is logged and returns null.
        /// </summary>
        public RequestCallback RemoveCallback(ServicePacket pkg)
        {
            lock (_callbacks)
            {
                string key = GetCallbackKey(pkg.UserId, pkg.Id);
                RequestCallback callback;
                if (pkg.Response && _callbacks.TryGetValue(key, out callback))
                {
                    _callbacks.Remove(key);
                    TimerManager.Instance.Remove(callback.TimerId);
                    return callback;
                }
                Log.GetLogger().ErrorFormat("{0} packet:{1} key:{2} cant found request timeouter!!", Alias, pkg,key);
            }
            return null;
        }
        public bool Notify(string cmd, object data, bool bodyCompress = true,long uid = 0)
        {
            // Returns false without building a packet when the session is closed or not yet
            // authenticated.
            if (!IsConnected || !IsAuthed) return false;

            ServiceFile.Command command = Protocol.Cmd(cmd);
            ServicePacket packet = CreatePacket(command, ServicePacket.MessageType.Notify, data,bodyCompress, 0,uid);
            return SendAsync(packet);
        }

        /// <summary>
        /// Sends bytes that are already encoded. Setting BodyBuffer makes Serialize skip body
        /// encoding, and BodyCompress must tell the peer whether those bytes are compressed.
        /// </summary>
        public bool NotifyBytes(string cmd, byte[] body, bool bodyCompress,long uid = 0)
        {
            if (!IsConnected || !IsAuthed) return false;

            ServiceFile.Command command = Protocol.Cmd(cmd);
            ServicePacket packet = CreatePacket(command, ServicePacket.MessageType.Notify,null,bodyCompress,0,uid);
            if (body != null)
            {
                 packet.BodyCompress = bodyCompress;
                packet.BodyBuffer = body;
            }
            return SendAsync(packet);
        }

        /// <summary>
        /// Reuses the request packet, so UserId, Id and Cmd go back unchanged and the requester's
        /// callback key matches. BodyBuffer and TotalSegmentReq are cleared so that Serialize
        /// encodes the new string body instead of the request's old bytes.
        /// </summary>
        public bool Response(ServicePacket packet, ushort err, string detail = null)
        {
            packet.Error = err;
            packet.MType = ServicePacket.MessageType.Response;
            packet.BType = ServicePacket.BodyType.String;
            packet.Body = detail;
            packet.BodyCompress = false;
            packet.BodyBuffer = null;
            packet.TotalSegmentReq = null;
            RemoveCachedPkg(packet);
            return SendAsync(packet);
        }

        /// <summary>
        /// Like the error overload, but the body type comes from the command's output type and the
        /// error is Ok.
        /// </summary>
        public bool Response(ServicePacket packet, object obj)
        {
            ServiceFile.Command command = Protocol.Cmd(packet.Cmd);
            packet.MType = ServicePacket.MessageType.Response;
            packet.BType = command.OutputBodyType;
            packet.Error = ErrorCodes.Ok;
            packet.Body = obj;
            packet.BodyBuffer = null;
            packet.BodyCompress = false;
            packet.TotalSegmentReq = null;
            RemoveCachedPkg(packet);
            return SendAsync(packet);
        }

        /// <summary>
        /// Sends without callbacks; any exception while building or sending is logged and reported
        /// as false.
        /// </summary>
        public bool RequestAsync(string cmd, object obj, ushort pkgId = 0, long uid = 0)
        {
            try
            {
                ServicePacket pkg = CreateRequestPacket(cmd, obj, pkgId, uid);
                return SendPacketAsync(pkg);
            }
            catch (Exception e)
            {
                Log.GetLogger().WarnFormat("safe request asyc with error {0}", e.Message);
                return false;
            }
        }

        public bool RequestAsync<T>(string cmd, object data, Action<T> success = null, Action<ushort, object> error = null)
        {
            try
            {
                ServicePacket pkg = CreateRequestPacket(cmd, data);
                if (success != null)
                    return SendPacketAsync(pkg, (object ret) => { success((T)ret); }, error);
                else
                    return SendPacketAsync(pkg, null, error);
            }
            catch (Exception e)
            {
                Log.GetLogger().WarnFormat("safe request asyc with error {0}", e.Message);
                return false;
            }
        }

        public bool SendPacketAsync(ServicePacket packet, Action<object> success =null,Action<ushort,object> error = null)
        {
            ServiceFile.Command command = Protocol.Cmd(packet.Cmd);
            // Commands without an output type get no callback or timer, since no answer will come.
            bool needResponse = command.OutputType != null;
            if (needResponse)
            {
                AddCallBack(packet, command.Timeout, success, error);
            }
            return SendAsync(packet);
        }

        public T Request<T>(string cmd, object data)
        {
            return Request<T>(Protocol.Cmd(cmd),data);
        }

        /// <summary>
        /// Blocks the calling thread until the success or error callback fires, unless the command
        /// has no output type and so no answer. A nonzero error code is thrown as an Exception
        /// whose message is the code.
        /// </summary>
        private T Request<T>(ServiceFile.Command cmd, object data)
        {
            ushort error0 = 0;
            object ret0 = null;
            using var waithandle = new ManualResetEvent(false);
            SendPacketAsync(CreateRequestPacket(cmd, data), (object ret) =>
            {
                ret0 = ret;
                waithandle.Set();
            }
                , (ushort error, object ret) =>
                {
                    error0 = error;
                    ret0 = ret;
                    waithandle.Set();
                });
          
            // When the command needs no response the wait is skipped, and the method returns
            // whatever ret0 holds, which is null.
            if (cmd.NeedResponse) waithandle.WaitOne();
            if (error0 != 0)
            {
                throw new Exception(error0.ToString());
            }
            return (T)ret0;
        }

        /// <summary>
        /// A uid of 0 means the connection's own Id, and a pkgId of 0 means CurrentPkgId. Requests
        /// take the command's input body type; responses and notifies take its output body type.
        /// </summary>
        public ServicePacket CreatePacket(ServiceFile.Command command, ServicePacket.MessageType type, object obj,bool bodyCompress = true ,ushort pkgId = 0, long uid = 0)
        {
            long userId = uid != 0 ? uid : Id;
            ushort pkgid = pkgId != 0 ? pkgId : CurrentPkgId;
            ServicePacket.BodyType bodyType = type == ServicePacket.MessageType.Request ? command.InputBodyType : command.OutputBodyType;
            var packet = new ServicePacket(Protocol, bodyCompress)
            {
                UserId = userId,
                Id = pkgid,
                Cmd = command.FullId,
                BType = bodyType,
                MType = type,
                Body = obj
            };
            return packet;
        }

        private ServicePacket CreateRequestPacket(string cmd, object obj, ushort pkgId = 0, long uid = 0)
        {
            ServiceFile.Command command = Protocol.Cmd(cmd);
            return CreatePacket(command, ServicePacket.MessageType.Request, obj, true, pkgId, uid);
        }

        private ServicePacket CreateRequestPacket(ServiceFile.Command command, object obj, ushort pkgId = 0, long uid = 0)
        {
            return CreatePacket(command, ServicePacket.MessageType.Request, obj, true, pkgId, uid);
        }
    }
}
