/*
 * Loads the server's settings once, from Server.xml, into a process-wide Config, along with a
 * separate AppSettings record that is both read from and written to AppSettings.xml. A single lock
 * guards both cached objects. The lock is re-entrant, so Load can read AppSettings while Instance
 * still holds it. The first read of AppSettings also saves the file, which creates it with
 * defaults when it is absent. Parsing fills the cluster first, then a ServerConfig that shares
 * that Cluster object, then one ServerClient per link element.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;
using Alvotia.EasySocket.Common;

namespace Alvotia.EasySocket.Server.Net {
    /// <summary>
    /// Settings a deploy changes, kept in AppSettings.xml beside Server.xml so that they survive a
    /// restart.
    /// </summary>
    public class AppSettings {
        /// <summary>
        /// XmlSerializer builds through the default constructor, so these initial values remain
        /// when AppSettings.xml omits the elements.
        /// </summary>
        public string DeployDir = "Deploy";
        public string BackupDir = "Backup";
        public string StartupExePath;
        public string DeployTime;
        public string ExeMD5;
        public string ConfigVersion;
        public string ServerVersion;
    }

    /// <summary>
    /// The server's settings, read on first use from Server.xml in the Config folder:
    /// a cluster element, a server element and link elements inside links. A link without a host
    /// is not enabled; its address is asked from the center.
    /// </summary>
    public class Config {
        private static readonly object Locker = new object();
        private static Config _instance;
        private static AppSettings _appSettings;

        /// <summary>
        /// Set as a side effect of each Load from the init-load attribute; it stays 0 when the
        /// attribute is absent.
        /// </summary>
        public static int InitLoad;

        public ServerConfig Server;
        public Cluster Cluster;
        public string ProcessorAssembly;
        public string StartupExePath;

        /// <summary>
        /// If Load throws, nothing is cached and the exception reaches the caller, so the next
        /// access tries the file again.
        /// </summary>
        public static Config Instance {
            get {
                lock (Locker) {
                    return _instance ?? (_instance = Load(Path.Combine(Util.ConfigPath, "Server.xml")));
                }
            }
        }

        public static AppSettings AppSettings {
            get {
                lock (Locker) {
                    // Loading with save set writes the file back at once; a missing
                    // AppSettings.xml is therefore created on first use.
                    if (_appSettings == null) LoadAppSettings(true);
                    return _appSettings;
                }
            }
        }

        private static string AppSettingsFile => Path.Combine(Util.ConfigPath, "AppSettings.xml");

        /// <summary>
        /// Reads AppSettings.xml, or the defaults when it is missing; save writes them back.
        /// </summary>
        public static void LoadAppSettings(bool save) {
            lock (Locker) {
                var serializer = new XmlSerializer(typeof(AppSettings));
                if (File.Exists(AppSettingsFile)) {
                    using (var stream = File.OpenRead(AppSettingsFile)) {
                        // Each call replaces the cached settings object, so references taken
                        // earlier keep the old values.
                        _appSettings = (AppSettings) serializer.Deserialize(stream);
                    }
                } else {
                    _appSettings = new AppSettings();
                }
                if (save) SaveAppSettings();
            }
        }

        public static void SaveAppSettings() {
            lock (Locker) {
                // The Config folder is created first so that File.Create cannot fail for a missing
                // directory.
                Directory.CreateDirectory(Util.ConfigPath);
                using (var stream = File.Create(AppSettingsFile)) {
                    new XmlSerializer(typeof(AppSettings)).Serialize(stream, AppSettings);
                }
            }
        }

        /// <summary>
        /// AppSettings is read before Server.xml is parsed so that StartupExePath can be copied
        /// from it. The cluster is read before the server because ServerConfig points at the same
        /// Cluster.
        /// </summary>
        private static Config Load(string file) {
            var root = Util.LoadXmlConfig(file);
            var config = new Config {
                ProcessorAssembly = root.GetAttribute("processor-assembly", null),
                StartupExePath = AppSettings.StartupExePath,
                Cluster = new Cluster()
            };
            // int.Parse throws FormatException on a non-numeric attribute, and the exception
            // leaves Instance uncached.
            InitLoad = int.Parse(root.GetAttribute("init-load", "0"));
            config.Cluster.Read(root.GetSection("cluster"));

            var server = root.GetSection("server");
            config.Server = new ServerConfig {
                Id = int.Parse(server.GetAttribute("id", "0")),
                Number = int.Parse(server.GetAttribute("number", "0")),
                Type = server.GetAttribute("type", null),
                Name = server.GetAttribute("name", null),
                ExHost = server.GetAttribute("ex-host", null),
                InHost = server.GetAttribute("in-host", null),
                Port = int.Parse(server.GetAttribute("port", "0")),
                ConfigDir = server.GetAttribute("config-dir", null),
                ServiceFile = Util.FilePath(server.GetAttribute("service-file", "")),
                Namespace = server.GetAttribute("namespace", null),
                MaxClient = int.Parse(server.GetAttribute("max-client", "1000")),
                Cluster = config.Cluster
            };

            // When there is no links element the enumeration is empty, so LinkServers stays empty.
            foreach (var link in root.Elements("links").Elements("link")) {
                var type = link.GetAttribute("type", null);
                var host = link.GetAttribute("host", null);
                var address = host == null
                    ? null
                    : new IPEndPoint(Util.DNS(host), int.Parse(link.GetAttribute("port", "0")));
                // The name defaults to the type, restart-wait to 10000 and restart-times to -1.
                // Enable needs an address as well, so <link type="x" enable="true"/> is still
                // disabled and is reported by GeApplyServers.
                config.Server.LinkServers.Add(new ServerClient {
                    Name = link.GetAttribute("name", type),
                    ServiceFile = Util.FilePath(link.GetAttribute("service-file", "")),
                    RestartWait = int.Parse(link.GetAttribute("restart-wait", "10000")),
                    RestartTimes = int.Parse(link.GetAttribute("restart-times", "-1")),
                    Enable = address != null && link.GetAttribute("enable", "true") != "false",
                    Remote = new ServerClient.Server {
                        Type = type,
                        Number = int.Parse(link.GetAttribute("number", "0")),
                        Address = address
                    }
                });
            }

            return config;
        }

        public ServerClient GetLinkServer(string type) {
            // Returns the first link whose type matches, or null when none does.
            return Server.LinkServers.Find(l => l.Remote.Type == type);
        }

        /// <summary>
        /// The types of the link servers that Server.xml gives no address.
        /// </summary>
        public List<string> GeApplyServers() {
            return Server.LinkServers.Where(l => l.Remote.Address == null).Select(l => l.Remote.Type).ToList();
        }
    }
}
