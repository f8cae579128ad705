using System.Net;
using Alvotia.EasySocket.Common;

namespace Alvotia.EasySocket.Server.Net {
    /// <summary>
    /// Describes a linked server to connect to. RestartWait is in milliseconds, and -1 in
    /// RestartTimes means no limit.
    /// </summary>
    public class ServerClient {
        public class Server {
            public string Type;
            public int Number;
            public IPEndPoint Address;

            public override string ToString() {
                return string.Format("type:{0} number:{1} Address:{2}", Type, Number, Address);
            }
        }

        public string Name;
        public Server Remote;
        public string ServiceFile;
        public int RestartWait = 10000;
        public int RestartTimes = -1;
        public bool Enable = false;
    }
}
