/*
 * Handles the messages servers exchange about each other: registering, load updates, deployment,
 * shutdown and finding admin servers. DefaultServerCallback runs on the side that opened a link
 * and receives the peer's response bodies. DefaultServerService runs on the accepting side, and
 * each of its handlers returns 0 with a JSON reply. After a successful Regist the callback stores
 * the peer's ServerLoadInfo and marks the link authed. If the peer is of type "center", the
 * callback asks it for the apply-server types that have no client yet. It then starts clients for
 * the servers it is given and asks again for any types still missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Common.Net;
using Newtonsoft.Json;

namespace Alvotia.EasySocket.Server.Net
{
    /// <summary>
    /// Callback methods get the peer's JSON response as a string; Connection is the link to that
    /// peer.
    /// </summary>
    public abstract class DefaultServerCallback : ServerCallbackBase
    {
        /// <summary>
        /// A failed registration is only logged, so the link is not authed and no apply-server
        /// lookup is scheduled.
        /// </summary>
        public virtual void Regist(string response)
        {
            CommonResponse responseArg = ObjectConvert.Deserialize<CommonResponse>(response);
            if (responseArg.Success)
            {
                ServerLoadInfo info = responseArg.Server;
                // For example, cluster id 1 and name "game" give "<remote endpoint>/(1)-(game)",
                // which later log lines use to identify the link.
                Connection.Alias = string.Format("{0}/({1})-({2})", Connection.RemoteEndPoint, info.Cluster.Id, info.Name);
                Connection.Authed();
                AsyncServiceConnection cnn = Connection as AsyncServiceConnection;
                cnn.ServerInfo = info;

                // Only a "center" peer triggers the delayed GetAdminServer request; registering
                // with any other type stops here.
                if (info.Type == "center") RequestApplyServer();
            }
            else
            {
                Log.GetLogger().ErrorFormat("{0} Regist Error：{1}", Connection.Alias, responseArg.Error);
            }
        }

        /// <summary>
        /// Writes the archive to a unique temp file and extracts it with the external 7z tool into
        /// a new folder under DeployDir named after the current time. It then deletes the temp file
        /// and searches that folder for a file named like the running executable. If that file is
        /// found, its path, the deploy time and the archive's MD5 are saved to the app settings.
        /// </summary>
        public virtual void NotifyDeploy(byte[] zipBytes)
        {
            // GetTempPath ends with a directory separator, so plain concatenation with a new GUID
            // gives a file directly in the temp folder.
            string tmpfile = Path.GetTempPath() + Guid.NewGuid().ToString();
            using (FileStream fileStream = File.Create(tmpfile))
            using (BinaryWriter writer = new BinaryWriter(fileStream))
            {
                writer.Write(zipBytes);
            }
            string outdir = Path.Combine(Config.AppSettings.DeployDir, Date.FullFormat2(DateTime.Now, false));
            DirectoryInfo outdirInfo = Directory.CreateDirectory(outdir);

            Process deployProcess = new Process();
            deployProcess.StartInfo = new ProcessStartInfo()
            {
                FileName = "7z",
                Arguments = string.Format("x \"{0}\" -o\"{1}\"", tmpfile, outdir),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (Process p = deployProcess)
            {
                p.Start();
                // Reading stderr to the end before WaitForExit drains the redirected pipe so 7z
                // cannot stall on a full buffer. The text is discarded and the exit code is not
                // read, so a failed extraction shows up only as the executable not being found
                // below.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
            // The temp archive is removed only after 7z has exited, because the tool reads it
            // until then.
            File.Delete(tmpfile);

            string exename = Path.GetFileName(Util.ExePath);
            // Matches by file name alone, ignoring case, and takes the first hit in a depth-first
            // walk. Files directly in a folder win over those in its subfolders.
            FileInfo startupInfo = SearchFile(outdirInfo, (f) => { return f.Name.Equals(exename, StringComparison.InvariantCultureIgnoreCase); });
            if (startupInfo == null)
            {
                Log.GetLogger().Error(exename + " not found");
                // On this path the settings keep the previous StartupExePath, but the extracted
                // folder stays on disk.
                return;
            }
            // The path is set both on the live Config instance and on the persisted AppSettings,
            // so it takes effect now and after a restart.
            Config.Instance.StartupExePath = startupInfo.FullName;
            Config.AppSettings.StartupExePath = startupInfo.FullName;
            Config.AppSettings.DeployTime = Date.FullFormat(DateTime.Now, true);
            // The hash is taken over the zip bytes as received, not over the extracted executable.
            Config.AppSettings.ExeMD5 = Util.MD5(zipBytes, false);
            Config.SaveAppSettings();
            Log.GetLogger().Info("StartupExePath=" + startupInfo.FullName);
        }

        /// <summary>
        /// Ignores the response body. It reloads the app settings, then raises ServerManager.ToExit
        /// after a 1000 ms delay rather than at once.
        /// </summary>
        public virtual void NotifyShutdown(string response)
        {
            Log.GetLogger().Info("to shutdown");
            Config.LoadAppSettings(false);
            TimerManager.Instance.AddDelay(1000, (data1, data2) =>
            {
                ServerManager.Instance.ToExit = true;
            }, null, null);
        }

        /// <summary>
        /// The original request is read back from RequestPacket.Body so its pending type list can
        /// be trimmed. Each returned type is removed from that list even when no link client is
        /// configured for it, so it is never asked for again. Types the center did not return stay
        /// pending and are requested again after 2000 ms, repeating until the list is empty.
        /// </summary>
        public virtual void GetAdminServer(string response)
        {
            GetAdminServerRequest req = ObjectConvert.Deserialize<GetAdminServerRequest>(this.RequestPacket.Body as string);
            GetAdminServerResponse resp = ObjectConvert.Deserialize<GetAdminServerResponse>(response);
            foreach (var server in resp.Servers)
            {
                req.ServerTypes.Remove(server.Type);
                ServerClient client = Config.Instance.GetLinkServer(server.Type);
                if (client == null) continue;
                client.Remote.Number = server.Number;
                client.Name = server.Name;
                // Resolves InHost with the InterNetwork (IPv4) address family and pairs the result
                // with the reported port.
                client.Remote.Address = new System.Net.IPEndPoint(Util.DNS(server.InHost, System.Net.Sockets.AddressFamily.InterNetwork), server.Port);
                client.Enable = true;

                // The link client is started only after its number, name, address and Enable flag
                // are filled in, since StartClient reads them.
                ServerManager.Instance.Server.StartClient(client);
            }
            if (req.ServerTypes.Any())
            {
                TimerManager.Instance.AddDelay(2000, (data1, data2) =>
                {
                    ServerManager.SendToServer("center", "Server.GetAdminServer", req.Serialize());
                }, null, null);
            }
        }

        /// <summary>
        /// Asks the center, after a 15000 ms delay, for the addresses of configured apply-server
        /// types that have no client yet. If every type already has a client, nothing is sent.
        /// </summary>
        public void RequestApplyServer()
        {
            List<string> types = Config.Instance.GeApplyServers();
            // Walks backwards so that RemoveAt does not shift elements that have not been visited
            // yet.
            for (int i = types.Count - 1; i >= 0; i--)
            {
                string serverType = types[i];
                if (ServerManager.GetClient(serverType) != null)
                    types.RemoveAt(i);
            }
            if (types.Any())
            {
                GetAdminServerRequest req = new GetAdminServerRequest();
                req.ServerTypes.AddRange(types);
                TimerManager.Instance.AddDelay(15000, (data1, data2) =>
                {
                    ServerManager.SendToServer("center", "Server.GetAdminServer", req.Serialize());
                }, null, null);
            }
        }

        /// <summary>
        /// Depth-first recursive search: it tests every file in a folder before descending into its
        /// subfolders in order, and returns null if nothing matches.
        /// </summary>
        private FileInfo SearchFile(DirectoryInfo dir, Func<FileInfo, bool> matcher)
        {
            foreach (FileInfo f in dir.GetFiles())
            {
                if (matcher(f))
                {
                    return f;
                }
            }
            foreach (DirectoryInfo d in dir.GetDirectories())
            {
                FileInfo ff = SearchFile(d, matcher);
                if (ff != null) { return ff; }
            }
            return null;
        }
    }

    /// <summary>
    /// Request handlers on the accepting side. Each one always returns error code 0 and reports
    /// failure inside the JSON body through Success and Error.
    /// </summary>
    public abstract class DefaultServerService : ServiceBase
    {
        /// <summary>
        /// A body that fails to parse comes back as null and is rejected like a wrong token. Only
        /// an accepted request adds the connection to the connection manager and gets this server's
        /// own identity back.
        /// </summary>
        public virtual ushort Regist(out string response, string request)
        {
            CommonResponse resp = new CommonResponse()
            {
                Success = true
            };
            RegistRequest registRequest = ObjectConvert.Deserialize<RegistRequest>(request);
            if (registRequest == null || registRequest.Token != RegistRequest.DefaultToken)
            {
                resp.Success = false;
                resp.Error = "regist with invaild token";
            }
            else
            {
                ServerManager.ConnectionMgr.AddClient(this.Connection, registRequest.Info);
                ServerConfig config = Config.Instance.Server;
                // Capacity is reported from the configured MaxClient.
                resp.Server = new ServerLoadInfo()
                {
                    Cluster = config.Cluster,
                    Id = config.Id,
                    Name = config.Name,
                    Type = config.Type,
                    InHost = config.InHost,
                    ExHost = config.ExHost,
                    Port = config.Port,
                    Capacity = config.MaxClient
                };
            }
            response = resp.Serialize();
            return 0;
        }

        public virtual ushort UpdateLoad(out string response, string request)
        {
            CommonResponse resp = new CommonResponse()
            {
                Success = true
            };
            UpdateLoadRequest req = ObjectConvert.Deserialize<UpdateLoadRequest>(request);
            // Short-circuit evaluation keeps SetLoad from running when the body did not parse. A
            // false result from SetLoad is reported as an unauthenticated server.
            if (req == null || !ServerManager.ConnectionMgr.SetLoad(this.Connection, req.Load, req.Capacity))
            {
                resp.Success = false;
                resp.Error = "server without authed!";
            }
            response = resp.Serialize();
            return 0;
        }

        /// <summary>
        /// Picks at most one connection per requested type through SelectClient(type, 1). Types
        /// with no connection, or whose connection has no ServerInfo yet, are left out of the
        /// reply, so the requester keeps retrying them.
        /// </summary>
        public ushort GetAdminServer(out string response, string request)
        {
            GetAdminServerResponse resp = new GetAdminServerResponse();
            GetAdminServerRequest req = ObjectConvert.Deserialize<GetAdminServerRequest>(request);

            foreach (string type in req.ServerTypes)
            {
                AsyncServiceConnection cnn = ServerManager.ConnectionMgr.SelectClient(type, 1);
                if (cnn != null && cnn.ServerInfo != null)
                {
                    GetAdminServerResponse.Server server = new GetAdminServerResponse.Server()
                    {
                        Id = cnn.ServerInfo.Id,
                        Type = cnn.ServerInfo.Type,
                        Name = cnn.ServerInfo.Type,
                        Number = cnn.ServerInfo.Number,
                        InHost = cnn.ServerInfo.InHost,
                        ExHost = cnn.ServerInfo.ExHost,
                        Port = cnn.ServerInfo.Port,
                    };
                    resp.Servers.Add(server);
                }
            }
            response = resp.Serialize();
            return 0;
        }

    }
}
