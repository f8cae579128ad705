/*
 * Keeps named Redis settings and one pooled client manager per name, shared by the whole process.
 * Configs comes from Initialize, either as a ready RedisConfigs or parsed from a redises XML
 * element the same way RedisConfigs.Read parses it, and must be set before Get. Get resolves a
 * name, falling back to Default, builds and caches that name's PooledRedisClientManager on first
 * use, and borrows a client from it. Re-initializing does not clear the cache, so a manager
 * already built keeps its hosts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Linq;
using Alvotia.EasySocket.Common;
using ServiceStack.Redis;

namespace Alvotia.EasySocket.Server.Data
{
    public class Redis
    {
        public static RedisConfigs Configs { get; protected set; }

        public static void Initialize(RedisConfigs configs)
        {
            Configs = configs;
        }

        private static readonly ConcurrentDictionary<string, PooledRedisClientManager> ClientManagers =
            new ConcurrentDictionary<string, PooledRedisClientManager>();

        /// <summary>
        /// Expects redis children that have a name and host children that have an addr and an
        /// optional type; with no default attribute, the first redis name becomes the default.
        /// </summary>
        public static void Initialize(XElement redisesSection)
        {
            Configs = new RedisConfigs
            {
                Default = (string) redisesSection.Attribute("default")
            };
            foreach (var redisSection in redisesSection.Elements("redis"))
            {
                var redisName = (string) redisSection.Attribute("name");
                if (Configs.Default == null)
                {
                    Configs.Default = redisName;
                }

                RedisConfig redisConfig = new RedisConfig();
                foreach (var hostSection in redisSection.Elements("host"))
                {
                    string addr = (string) hostSection.Attribute("addr");
                    string type = (string) hostSection.Attribute("type");
                    // A missing type counts as readwrite; any value other than readwrite or
                    // readonly stops parsing with an exception and leaves Configs partly filled.
                    if (type == "readwrite" || type == null)
                    {
                        redisConfig.ReadWriteHosts.Add(addr);
                    }
                    else if (type == "readonly")
                    {
                        redisConfig.ReadOnlyHosts.Add(addr);
                    }
                    else
                    {
                        throw new InvalidOperationException("Invalid redis host type " + type);
                    }
                }

                // The default and db attributes both set DefaultDb, and db is read later, so
                // default="2" db="5" gives 5; a non-numeric value makes Convert throw.
                var defaultDb = (string) redisSection.Attribute("default");
                if (!string.IsNullOrEmpty(defaultDb))
                {
                    redisConfig.ManagerConfig.DefaultDb = Convert.ToUInt32(defaultDb);
                }

                // Both pool sizes fall back to 1 when the attribute is missing or empty.
                var maxReadPoolSize = (string) redisSection.Attribute("maxReadPoolSize");
                redisConfig.ManagerConfig.MaxReadPoolSize = string.IsNullOrEmpty(maxReadPoolSize) ? 1 : Convert.ToInt32(maxReadPoolSize);

                var maxWritePoolSize = (string) redisSection.Attribute("maxWritePoolSize");
                if (!string.IsNullOrEmpty(maxWritePoolSize))
                {
                    redisConfig.ManagerConfig.MaxWritePoolSize = Convert.ToInt32(maxWritePoolSize);
                }
                else
                {
                    redisConfig.ManagerConfig.MaxWritePoolSize = 1;
                }

                var dbStr = (string) redisSection.Attribute("db");
                if (!string.IsNullOrEmpty(dbStr))
                {
                    redisConfig.ManagerConfig.DefaultDb = Convert.ToInt64(dbStr);
                }

                redisConfig.ManagerConfig.AutoStart = true;
                // A later redis element with the same name replaces the earlier one.
                Configs.Redises[redisName] = redisConfig;
            }
        }

        protected static PooledRedisClientManager GetClientManager(string name = null)
        {
            if (name == null)
            {
                name = Configs.Default;
            }

            // An unknown name gives null; Get(int) relies on that to fall back to Default.
            if (!Configs.Redises.ContainsKey(name))
            {
                return null;
            }

            // If two threads request a new name at once, GetOrAdd may run the factory twice and
            // keep only one of the managers.
            return ClientManagers.GetOrAdd(name, name0 =>
            {
                var redisConfig = Configs.Redises[name0];
                if (redisConfig == null)
                {
                    throw new InvalidOperationException("Redis config with name " + name0 + " not found");
                }
                var clientManager =
                    new PooledRedisClientManager(redisConfig.ReadWriteHosts, redisConfig.ReadOnlyHosts,
                        redisConfig.ManagerConfig);
                return clientManager;
            });
        }

        public static IRedisClient Get(string name = null)
        {
            // The client is borrowed from the manager's pool; disposing it returns it to the pool.
            return GetClientManager(name).GetClient();
        }

        /// <summary>
        /// Looks up "redis" plus the id, so server 3 uses the redis named redis3, or the default
        /// one when no redis has that name.
        /// </summary>
        public static IRedisClient Get(int serverId)
        {
            var clientManager = GetClientManager("redis" + serverId) ?? GetClientManager(Configs.Default);
            return clientManager.GetClient();
        }
    }

    public class RedisConfig
    {
        public List<string> ReadWriteHosts = new List<string>();
        public List<string> ReadOnlyHosts = new List<string>();
        /// <summary>
        /// Handed to PooledRedisClientManager together with the host lists, so its DefaultDb, pool
        /// sizes and AutoStart apply to every client of that name.
        /// </summary>
        public RedisClientManagerConfig ManagerConfig = new RedisClientManagerConfig();
    }

    public class RedisConfigs
    {
        public string Default;

        /// <summary>
        /// Parses the same XML layout as Redis.Initialize into this instance, adding to Redises and
        /// overwriting entries that have the same name; Default is reset from the attribute first.
        /// </summary>
        public void Read(XElement redisesSection)
        {
            Default = (string) redisesSection.Attribute("default");

            foreach (var redisSection in redisesSection.Elements("redis"))
            {
                var redisName = (string) redisSection.Attribute("name");
                if (Default == null)
                {
                    Default = redisName;
                }

                RedisConfig redisConfig = new RedisConfig();
                foreach (var hostSection in redisSection.Elements("host"))
                {
                    string addr = (string) hostSection.Attribute("addr");
                    string type = (string) hostSection.Attribute("type");
                    if (type == "readwrite" || type == null)
                    {
                        redisConfig.ReadWriteHosts.Add(addr);
                    }
                    else if (type == "readonly")
                    {
                        redisConfig.ReadOnlyHosts.Add(addr);
                    }
                    else
                    {
                        throw new InvalidOperationException("Invalid redis host type " + type);
                    }
                }

                var defaultDb = (string) redisSection.Attribute("default");
                if (defaultDb != null && defaultDb.Length > 0)
                {
                    redisConfig.ManagerConfig.DefaultDb = Convert.ToUInt32(defaultDb);
                }

                var maxReadPoolSize = (string) redisSection.Attribute("maxReadPoolSize");
                if (maxReadPoolSize != null && maxReadPoolSize.Length > 0)
                {
                    redisConfig.ManagerConfig.MaxReadPoolSize = Convert.ToInt32(maxReadPoolSize);
                }
                else
                {
                    redisConfig.ManagerConfig.MaxReadPoolSize = 1;
                }

                var maxWritePoolSize = (string) redisSection.Attribute("maxWritePoolSize");
                if (maxWritePoolSize != null && maxWritePoolSize.Length > 0)
                {
                    redisConfig.ManagerConfig.MaxWritePoolSize = Convert.ToInt32(maxWritePoolSize);
                }
                else
                {
                    redisConfig.ManagerConfig.MaxWritePoolSize = 1;
                }

                var dbStr = (string) redisSection.Attribute("db");
                if (dbStr != null && dbStr.Length > 0)
                {
                    redisConfig.ManagerConfig.DefaultDb = Convert.ToInt64(dbStr);
                }

                redisConfig.ManagerConfig.AutoStart = true;
                Redises[redisName] = redisConfig;
            }
        }

        /// <summary>
        /// Keyed by the name attribute; a redis element without a name makes the assignment throw,
        /// since the key is null.
        /// </summary>
        public Dictionary<string, RedisConfig> Redises = new Dictionary<string, RedisConfig>();
    }
}
