/*
 * Holds server settings. DatabaseConfigs.Read fills database entries, helper commands and backup
 * settings from one XML section. Cluster.Read parses a cluster element. ServerConfig only carries
 * fields that other code sets.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Server.Data;

namespace Alvotia.EasySocket.Server.Net {
    public class DatabaseBackup {
        public long Interval;
        public string Path;
    }

    public class DatabaseConfigs {
        public string Default;

        public DBConfig GetItem(string name) {
            // Throws KeyNotFoundException for an unknown name.
            return Items[name];
        }

        public DatabaseBackup Backup = new DatabaseBackup();
        public Dictionary<string, Command> Commands = new Dictionary<string, Command>();
        public Dictionary<string, DBConfig> Items = new Dictionary<string, DBConfig>();

        public void Read(XElement databasesSections) {
            Default = (string) databasesSections.Attribute("default");
            foreach (var element in databasesSections.Elements("database")) {
                var name = (string) element.Attribute("name");
                var xid = (string) element.Attribute("id");
                // A missing attribute casts to null; int.Parse then throws on a missing or
                // non-numeric id, and Items.Add throws on a duplicate name.
                Items.Add(name,
                          new DBConfig {
                              Id = int.Parse(xid),
                              Name = name,
                              Type = (string) element.Attribute("type"),
                              Source = (string) element.Attribute("source"),
                              Label = (string) element.Attribute("label")
                          });
            }

            var commands = Util.GetSection(databasesSections, "commands");
            if (commands != null) {
                var baseArgs = (string) commands.Attribute("base-mysql-args");
                foreach (var element in commands.Elements("command")) {
                    var name = (string) element.Attribute("name");
                    var exe = (string) element.Attribute("exe");
                    var args = (string) element.Attribute("args");
                    // Only mysqldump and mysql get the shared base args, joined with a space: base
                    // "-uroot" and args "db" give "-uroot db".
                    if ((exe == "mysqldump") || (exe == "mysql")) {
                        args = baseArgs + " " + args;
                    }

                    Commands.Add(name, new Command {Exe = exe, Args = args});
                }
            }

            var backupSection = Util.GetSection(databasesSections, "backup");
            // Unlike commands, the backup section is read without a null check, so it must be
            // present.
            Backup.Interval = StringUtils.ParseDuration((string)backupSection.Attribute("interval"));
            // The backup directory comes from app settings, not from the XML, and is created if
            // missing.
            Directory.CreateDirectory(Config.AppSettings.BackupDir);
            Backup.Path = Config.AppSettings.BackupDir;
        }
    }

    public class Cluster {
        public int Id;
        public string Tag;
        public string Name;

        // 时间偏移，用于统一时钟，非整点服务器需求。此值加到对应的同步时间上
        public int UtcOffset; // in milliseconds

        public void Read(XElement element) {
            // id and utc-offset are required, since int.Parse throws on null; tag and name may be
            // missing and become null.
            Id = int.Parse((string) element.Attribute("id"));
            UtcOffset = int.Parse((string) element.Attribute("utc-offset"));
            Tag = (string) element.Attribute("tag");
            Name = (string) element.Attribute("name");
        }
    }

    public class ServerConfig {
        public int Id;
        public int Number;
        public string Type;
        public string Name;
        public string ExHost;
        public string InHost;
        public int Port;
        public string ConfigDir;
        public string ServiceFile;
        public string Namespace;
        public Cluster Cluster;
        public int MaxClient = 1000;

        public List<ServerClient> LinkServers = new List<ServerClient>();
    }
}
