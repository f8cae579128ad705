/*
 * Defines the JSON messages servers exchange. All of them derive from ObjectConvert, which
 * serializes with Newtonsoft.Json and turns parse failures into a logged default value instead of
 * an exception.
 */
using System.Collections.Generic;
using Alvotia.EasySocket.Common;
using Newtonsoft.Json;

namespace Alvotia.EasySocket.Server.Net
{
    /// <summary>
    /// Serialize writes the public fields of the runtime type. Deserialize catches every exception,
    /// logs its message and returns default(T), which is null for these classes, so callers must
    /// check for null.
    /// </summary>
    public abstract class ObjectConvert
    {
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static T Deserialize<T>(string text)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(text);
            }
            catch (System.Exception ex)
            {
                Log.GetLogger().ErrorFormat(ex.Message);
                return default(T);
            }
        }
    }

    public class RegistRequest : ObjectConvert
    {
        /// <summary>
        /// Regist on the accepting side compares the received token with this constant; a request
        /// built here carries it by default.
        /// </summary>
        public const string DefaultToken = "REGIST_TOKEN_PLACEHOLDER";

        public ServerLoadInfo Info;
        public string Token = DefaultToken;
        public string Extra = "";

        /// <summary>
        /// Needed so Json.NET can create an instance when deserializing.
        /// </summary>
        public RegistRequest()
        {
        }

        /// <summary>
        /// Reads ServerManager.Instance, so it may only be used after ServerManager.Init. StartAt
        /// is sent as a Unix timestamp of the process start.
        /// </summary>
        public RegistRequest(ServerConfig config)
        {
            var servMgr = ServerManager.Instance;
            this.Info = new ServerLoadInfo()
            {
                Cluster = config.Cluster,
                Id = config.Id,
                Name = config.Name,
                Number = config.Number,
                Type = config.Type,
                InHost = config.InHost,
                ExHost = config.ExHost,
                Port = config.Port,
                Capacity = config.MaxClient,
                StartAt = Date.UnixTimestamp(servMgr.StartedAt),
                ExeMD5 = servMgr.ExeMD5,
                ConfigMD5 = servMgr.Configversion,
                Detail = "Server.xml：" + Config.AppSettings.ServerVersion
            };
        }
    }

    public class UpdateLoadRequest : ObjectConvert
    {
        /// <summary>
        /// Both values are passed unchanged to ConnectionManager.SetLoad by UpdateLoad.
        /// </summary>
        public int Load;
        public int Capacity;
    }

    public class CommonResponse : ObjectConvert
    {
        public bool Success;
        public string Error;
        /// <summary>
        /// Filled only in a successful Regist reply; otherwise it is null.
        /// </summary>
        public ServerLoadInfo Server;
    }

    public class GetAdminServerRequest : ObjectConvert
    {
        /// <summary>
        /// The GetAdminServer callback uses this list as its pending set and removes each type once
        /// it has been answered.
        /// </summary>
        public List<string> ServerTypes = new List<string>();
    }

    public class GetAdminServerResponse : ObjectConvert
    {
        public class Server : ObjectConvert
        {
            public int Id;
            public string Type;
            public string Name;
            public int Number;
            public string InHost;
            public string ExHost;
            public int Port;
        }
        public List<Server> Servers = new List<Server>();
    }
}
