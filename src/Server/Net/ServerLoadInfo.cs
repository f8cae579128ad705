/*
 * Carries a registered server's identity, address and load figures.
 */
using Alvotia.EasySocket.Common;

namespace Alvotia.EasySocket.Server.Net {
    public class ServerLoadInfo {
        public Cluster Cluster;
        public int Id;
        public string Name;
        public string Type;
        public int Number;
        public string InHost;
        public string ExHost;
        public int Port;
        public int Load;
        public int MaxLoad;
        public int Capacity;
        public long StartAt;
        public string ExeMD5; // 用于版本对比
        public string ConfigMD5;
        public string Detail;

        public float LoadRate() {
            // Gives load in parts per ten thousand of Capacity: 250 of 1000 yields 2500; Capacity
            // 0 yields infinity, or NaN when Load is also 0.
            return 10000 * Load / (float) Capacity;
        }
    }
}
