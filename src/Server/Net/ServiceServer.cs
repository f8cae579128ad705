namespace Alvotia.EasySocket.Server.Net
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    using Alvotia.EasySocket.Common;
    using Alvotia.EasySocket.Common.Net;

    /// <summary>
    /// Listens for TCP clients, hands each accepted socket a pooled receive buffer, and queues
    /// incoming packets so that a single loop thread dispatches them and checks timers.
    /// </summary>
    public abstract class ServiceServer : Server, ISocketListener
    {
        /// <summary>
        /// 默认的接收数据缓冲区大小: 8K
        /// </summary>
        public const int DefaultReceiveBufferSize = 8192;

        /// <summary>
        /// 内存映射数据包池大小
        /// </summary>
        public const int DefaultShmPacketPoolSize = 10000;

        /// <summary>
        /// 每循环读取数据包个数, 默认1000, 去掉一个框架阻塞点
        /// </summary>
        public const int DefaultHandlePacketsPerLoop = 1000;

        /// <summary>
        /// 服务最大连接数
        /// </summary>
        public const int DefaultMaxConnections = 1000;
        /// <summary>
        ///  Gets or sets 服务最大连接数
        /// </summary>
        public int MaxConnections;
        /// <summary>
        /// 最大的包的大小, 默认: 8k大小
        ///
        ///
        /// [务必]: 同一个服务内网络的数据包，其最大包长度必须一致
        ///
        /// </summary>
        public int MaxPacketBufferSize = DefaultReceiveBufferSize;


        /// <summary>
        /// Used as the per-connection slice of the shared receive buffer, so the buffer manager
        /// allocates ReceiveBufferSize * MaxConnections bytes in one block. Example: 8192 * 1000 is
        /// about 8 MB.
        /// </summary>
        public int ReceiveBufferSize = DefaultReceiveBufferSize;

        /// <summary>
        /// 监听端端口
        /// </summary>
        public Socket ListenSocket;

        /// <summary>
        /// 监听端IP，监听端口
        /// </summary>
        public IPEndPoint LocalEndPoint;

        /// <summary>
        /// 通信协议
        /// </summary>
        public Protocol Protocol;

        /// <summary>
        /// Dispatcher:命令分发
        /// </summary>
        public Dispatcher Dispatcher;
        /// <summary>
        ///  Gets ShmPacketPool大小
        /// </summary>
        public int ShmPacketPoolSize
        {
            get
            {
                // Fixed at the constant; whatever value the config holds does not change the queue
                // capacity.
                return ServiceServer.DefaultShmPacketPoolSize;
            }
        }

        /// <summary>
        /// Gets 每循环读取数据包个数, 默认1000
        /// </summary>
        public int HandlePacketsPerLoop
        {
            get
            {
                // Fixed at the constant, so each pass handles at most 1000 queued packets before
                // it checks timers.
                return ServiceServer.DefaultHandlePacketsPerLoop;
            }
        }

        #region Private fields

        /// <summary>
        /// Socket 网络环循环推动线程
        /// </summary>
        private Thread _netLoopThread;

        /// <summary>
        /// 异步socket接收对象
        /// </summary>
        private SocketAsyncEventArgs _acceptEventArg;

        /// <summary>
        /// 允许最大同时连接的客户端数量, 为MaxConnections
        /// </summary>
        private Semaphore _maxAcceptedClients;

        #endregion

        #region Private fields

        /// <summary>
        /// 缓冲区管理实例
        /// </summary>
        private BufferManager _bufferManager;

        /// <summary>
        /// Receive异步对象池
        /// </summary>
        private SocketAsyncEventArgsPool _readAsyncEventArgsPool;

        /// <summary>
        /// 数据包队列
        /// </summary>
        private ShmPacketPool _shmPacketPool;

        #endregion


       #region Abstract methods

        /// <summary>
        /// Dispath Service Packet 之前
        /// </summary>
        /// <param name="connection">收到包的连接对象</param>
        /// <param name="packet">包对象</param>
        /// <returns>如果返回FALSE会中断随后的逻辑处理</returns>
        public abstract bool BeforeDispath(AsyncServiceConnection connection, ServicePacket packet);

        /// <summary>
        /// 当有客户端链接连上服务器
        /// </summary>
        /// <param name="connection">业务应用层Connection</param>
        public abstract void OnClientConnected(AsyncServiceConnection connection);

        /// <summary>
        /// 当客户端Client掉线，或主动关闭连接
        /// </summary>
        /// <param name="connection">业务应用层Connection</param>
        public abstract void OnClientDisconnected(AsyncServiceConnection connection);

        #endregion

        #region Server Overrides

        /// <summary>
        /// Must run before Start: it builds the semaphore, buffers and dispatcher that Start and
        /// the accept path rely on.
        /// </summary>
        public override int Init(ServerConfig serverConfig)
        {
            base.Init(serverConfig);

            this.MaxConnections = serverConfig.MaxClient;

            #region Pools

            // Starts with all MaxConnections slots free. Each accept takes one slot and each
            // disconnect gives one back, so the number of live clients never exceeds
            // MaxConnections.
            this._maxAcceptedClients = new Semaphore(this.MaxConnections, this.MaxConnections);

            // The total size is exactly one slice per connection, so SetBuffer can be called only
            // MaxConnections times in the loop below.
            this._bufferManager = new BufferManager(this.ReceiveBufferSize * this.MaxConnections, this.ReceiveBufferSize);
            this._readAsyncEventArgsPool = new SocketAsyncEventArgsPool(this.MaxConnections);

            // Every received packet passes through this queue on its way to the loop thread.
            this._shmPacketPool = new ShmPacketPool(this.ShmPacketPoolSize);

            #endregion

            // Preallocates one receive args object per allowed connection, so accepting a client
            // allocates no buffer. The pool size matches the semaphore count.
            for (int i = 0; i < this.MaxConnections; ++i)
            {
                SocketAsyncEventArgs readWriteEventArg = new SocketAsyncEventArgs();
                this._bufferManager.SetBuffer(readWriteEventArg); // 为socket异步对象设置buffer
                this._readAsyncEventArgsPool.Push(readWriteEventArg);
            }

            // 创建关联的通信协议
            this.Protocol = new Protocol(new ServiceFile(this.ServerConfig.ServiceFile));

            // 创建Dispatcher
            this.Dispatcher = this.CreateServerDispatcher();


            // Binds on every local interface on the configured port.
            this.LocalEndPoint = new IPEndPoint(IPAddress.Any, this.ServerConfig.Port);

            this.ServerClientMgr = new ServiceClientManager();

            // Handlers are registered only after Protocol and Dispatcher exist, because
            // registration needs both.
            this.Dispatcher.RegistHandlers();

            this.InitService();

            return 0;
        }

        public override void Start()
        {
            try
            {
                // Reads LocalEndPoint and MaxConnections, so Init must have run first.
                Log.GetLogger().InfoFormat("[Net] server start {0} maxconnections:{1} ClusterId:{2}", this.LocalEndPoint, this.MaxConnections, this.ServerConfig.Cluster.Id);

                this.ListenSocket = new Socket(this.LocalEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                this.ListenSocket.Bind(this.LocalEndPoint);

                #region Start listener

                // the maximum length of the pending connections queue.
                this.ListenSocket.Listen(50);
                // One args object is reused for every accept. StartAccept clears its AcceptSocket
                // each time.
                this._acceptEventArg = new SocketAsyncEventArgs();
                this._acceptEventArg.Completed += this.OnAccpetCompleted;
                this.StartAccept(this._acceptEventArg);


                // 使用线程执行完成端口的异步轮询
                this._netLoopThread = new Thread(this.LoopHandlePacket) { Name = "Job", Priority = ThreadPriority.Highest };
                // From here on the loop thread is the only caller of packet dispatch and
                // TimerManager.Check, so handlers and timers never run concurrently with each
                // other.
                this._netLoopThread.Start();

                #endregion

            }
            catch (Exception e)
            {
                // Start errors are written to the console and go on to the caller.
                Console.WriteLine(e);
                throw;
            }
        }

        public override void Close()
        {
            if (this.ListenSocket != null)
            {
                this.ListenSocket.Close();
                // The loop thread sees no listen socket and ends after its current pass.
                this.ListenSocket = null;
            }

            this.FiniService();
        }
        #endregion
        #region Private methods
        /// <summary>
        /// 异步等待客户端连接
        /// </summary>
        private void StartAccept(SocketAsyncEventArgs acceptEventArg)
        {
            // 每次使用时,重置SocketAsyncEventArg原有的AcceptSocket
            acceptEventArg.AcceptSocket = null;

            // Blocks the calling thread, which may be an IO completion thread, until a connection
            // slot is free. The slot is returned in OnDisconnected.
            this._maxAcceptedClients.WaitOne();

            bool willRaiseEvent = this.ListenSocket.AcceptAsync(acceptEventArg);
            // When the accept finishes synchronously no Completed event is raised, so it must be
            // handled inline here, as the event would be. ProcessAccept then calls StartAccept
            // again, so a run of synchronous accepts goes deeper into the call stack.
            if (!willRaiseEvent) OnAccpetCompleted(this, acceptEventArg);
        }

        /// <summary>
        /// 异步接收连接请求
        /// </summary>
        private void OnAccpetCompleted(object sender, SocketAsyncEventArgs acceptEventArgs)
        {
            // Only a connected socket goes on to ProcessAccept. A failed accept gives its slot
            // back and the next accept starts from the thread pool, so that failed synchronous
            // accepts do not go deeper into the call stack; a closed listen socket ends it.
            Socket socket = acceptEventArgs.AcceptSocket;

            try
            {
                if (socket != null && socket.Connected)
                {
                    ProcessAccept(acceptEventArgs);
                }
                else if (this.ListenSocket != null)
                {
                    this._maxAcceptedClients.Release();
                    System.Threading.Tasks.Task.Run(() => this.StartAccept(acceptEventArgs));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[Net] Accept error, message: {0}", e.Message);
            }
        }

        private void SetConnectionAsyncEventArg(AsyncServiceConnection connection)
        {
            SocketAsyncEventArgs readEventArgs = this._readAsyncEventArgsPool.Pop();
            if (readEventArgs == null)
            {
                // Reached when the pool is empty. The connection is then started without receive
                // args.
                Log.GetLogger().ErrorFormat("[Net] remote:{0} get read AsyncEventArgs error, connect count:{1}!!!", connection.RemoteEndPoint, this.ConnectionMgr.Count);

                return;
            }

            SocketAsyncEventArgs context = new SocketAsyncEventArgs();
            connection.InitSocketAsyncEventArgs(readEventArgs,context);
        }

        /// <summary>
        /// 处理Accept请求
        /// </summary>
        private void ProcessAccept(SocketAsyncEventArgs e)
        {
            // Ids come from ConnectionMgr, so each connection's Id is unique within that manager.
            long channelId = this.ConnectionMgr.NextConnectionId();
            AsyncServiceConnection client = new AsyncServiceConnection(e.AcceptSocket, this, this.Dispatcher)
            {
                Id = channelId,
                IsLocalSocket = false,
                PacketMaxLen = this.MaxPacketBufferSize,
            };

            try
            {
                // Every accepted client is marked authed at once; no handshake is checked here.
                client.Authed();

                // 包处理对象
                this.SetConnectionAsyncEventArg(client);

                // 回调
                this.ConnectionMgr.Add(client);

                // The client is added before the callback, so the callback can already look it up in
                // ConnectionMgr.
                this.OnClientConnected(client);

                // Receive args must be attached before Start, which begins receiving. It comes after
                // the registration, so a connection that its first packet closes is also unregistered.
                client.Start();

                Log.GetLogger().InfoFormat("[Net] {0} connected, total:{1}", client.RemoteEndPoint, this.ConnectionMgr.Count);
            }
            catch (Exception ex)
            {
                // A client that fails here is closed, which gives its slot back, and accepting goes
                // on.
                Console.WriteLine("[Net] Accept error, message: {0}", ex.Message);
                client.Close();
            }

            // Accept the next connection request...
            this.StartAccept(e);
        }

        #endregion

        #region ISocketListener Implements

        public bool Notify(ServiceConnection connection, string cmd, object data)
        {
            if (connection == null)
                return false;

            return connection.Notify(cmd,data,true);
        }

        public ServiceConnection GetConnection(long uid)
        {
            return this.ConnectionMgr.GetConnection(uid);
        }

        public void OnConnected(IConnection connection, bool success, string message)
        {
            AsyncServiceConnection conn = connection as AsyncServiceConnection;
            if (success) this.OnClientConnected(conn);
        }

        /// <summary>
        /// 回收连接(占用资源)
        /// 业务应用层不应该关心特定的Connection类型（不是同一Protocol Dispatcher），故此处再次转换
        /// </summary>
        /// <param name="connection">Connection</param>
        public void RecycleConnection(AsyncServiceConnection connection)
        {
            // Locks on the connection so recycling does not race with other code that locks the
            // same object.
            lock (connection)
            {
                // The handler is detached before the args go back to the pool, so the next owner
                // does not get this connection's completions.
                connection.SaeReceive.Completed -= connection.OnIoCompleted;
                connection.SaeReceive.UserToken = null;

                this._readAsyncEventArgsPool.Push(connection.SaeReceive);
            }
        }

        public void OnDisconnected(IConnection connection)
        {
            AsyncServiceConnection client = connection as AsyncServiceConnection;
            if (client == null) return;
            this.RecycleConnection(client);

            // Free the SocketAsyncEventArg so they can be reused by another new client
            // 目前只支持Client Connection的模式，其Cluster Connection 模式暂不考虑
            this._maxAcceptedClients.Release();

            // OnClientDisconnected runs only when the client was actually registered.
            if (this.ConnectionMgr.Remove(client))
                this.OnClientDisconnected(client);

            Log.GetLogger().InfoFormat("[Net] {0} disconnected, total:{1}", client.Alias, this.ConnectionMgr.Count);
        }

        public virtual void OnPacketReceived(IConnection connection, IPacket packet)
        {
            // Only queues the packet; it is handled later on the loop thread, not on the IO
            // thread.
            this.OnClientPacketReceived(connection as AsyncServiceConnection, packet as ServicePacket);
        }

        public void OnException(IConnection connection, Exception ex)
        {
            Console.WriteLine("[Net] client connection:{0}, Exception:{1}", connection.Remote, ex.Message);
        }

        public void OnNetworkBroken(IConnection connection)
        {
            this.OnServerBrokened(connection as AsyncServiceConnection);
        }

        public void OnSendCallback(IConnection connection, IPacket packet, bool isSuccess)
        {
            ServicePacket sp = packet as ServicePacket;
            if (sp != null && !isSuccess) Log.GetLogger().InfoFormat("[Net] {0} send {1} faild!", (connection as Connection).Alias, packet);
        }

        #endregion

        #region Protected methods
        /// <summary>
        /// 创建服务端网络协议处理Dispatcher
        /// </summary>
        /// <returns>The <see cref="ServerDispatcher"/>.</returns>
        protected virtual ServerDispatcher CreateServerDispatcher()
        {
            return new ServerDispatcher(this.Protocol, this);
        }

        /// <summary>
        /// 创建网络协议处理Dispatcher
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        protected override ClientDispatcher CreateClientDispatcher(ServerClient client, Protocol protocol)
        {
            return new ServerClientDispatcher(protocol, this);
        }

        /// <summary>
        /// 轮询网络处理包
        /// </summary>
        protected virtual void LoopHandlePacket()
        {
            while (this.ListenSocket != null)
            {
                // The count is read once, so packets that arrive during this pass wait for the
                // next one. That bounds how long a pass can run.
                int n = Math.Min(this.HandlePacketsPerLoop, this._shmPacketPool.Count);

                // 当同一处理包的时间过程，暂用方法享元处理消息
                while (n-- > 0)
                {
                    try
                    {

                        // 处理缓存道列中的Packet
                        ShmPacket shmPacket = this._shmPacketPool.Dequeue();
                        this.ProcessReceivedPacket(shmPacket.Connection, shmPacket.Packet);
                    }
                    catch (Exception e)
                    {
                        // One bad packet is logged at Debug level and skipped, so the loop goes
                        // on.
                        Log.GetLogger().Debug(e.Message + e.StackTrace);
                    }
                }

                // This only logs; what Enqueue does once the queue is full depends on
                // ShmPacketPool.
                if (this._shmPacketPool.IsFull()) Log.GetLogger().ErrorFormat("[Net] shm Packet Pool is Full: " + this._shmPacketPool.Count);

                // 处理相关的事件
                this.ProcEvents();

                // Yields about 1 ms on every pass, even with work waiting. With a full backlog the
                // most it can handle is roughly 1000 packets per tick.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// 处理服务端接收包
        /// </summary>
        /// <param name="connection">收到包的连接对象</param>
        /// <param name="packet">包对象</param>
        protected virtual void ProcessReceivedPacket(AsyncServiceConnection connection, ServicePacket packet)
        {
            // 转发给处理Dispatcher处理
            connection.Dispatcher.Dispath(connection, packet);
        }

        /// <summary>
        /// 处理相关的事件
        ///
        ///     1，定时器
        /// </summary>
        protected virtual void ProcEvents()
        {
            // 刷新定时器
            try
            {
                // Timers fire on the loop thread, between batches of packets.
                TimerManager.Instance.Check();
            }
            catch (Exception e)
            {
                Log.GetLogger().Debug(e.Message + e.StackTrace);
            }
        }

        #endregion

        #region Packet callbacks
        public override void OnServerPacketReceived(AsyncServiceConnection connection, ServicePacket packet)
        {
            // Server-side packets share the same queue as client packets and go through the same
            // dispatch path.
            this._shmPacketPool.Enqueue(connection, packet);
        }

        /// <summary>
        /// 发送给客户端包前调用
        /// </summary>
        /// <param name="connection">The <see cref="AsyncServiceConnection"/>.</param>
        /// <param name="packet">The <see cref="ServicePacket"/>.</param>
        public virtual void BeforeResponseClient(AsyncServiceConnection connection, ServicePacket packet)
        {
        }

        /// <summary>
        /// 当Server收到客户端连接数据包
        /// </summary>
        /// <param name="connection">The <see cref="AsyncServiceConnection"/>.</param>
        /// <param name="packet">The <see cref="ServicePacket"/>.</param>
        public virtual void OnClientPacketReceived(AsyncServiceConnection connection, ServicePacket packet)
        {
            this._shmPacketPool.Enqueue(connection, packet);
        }

        #endregion
    }
}
