// Stand-in for the ServiceStack.Redis client, which no served package provides: only the members
// that src/Server/Data/Redis.cs calls, handing the work on to StackExchange.Redis.
using System;
using System.Collections.Generic;
using System.Linq;
using StackExchange.Redis;

namespace ServiceStack.Redis
{
    /// <summary>
    /// Pool sizes and AutoStart are kept as given; this stand-in does not enforce them.
    /// </summary>
    public class RedisClientManagerConfig
    {
        public long DefaultDb;
        public int MaxReadPoolSize;
        public int MaxWritePoolSize;
        public bool AutoStart;
    }

    public interface IRedisClient : IDisposable
    {
        long Db { get; }
        void SetValue(string key, string value);
        string GetValue(string key);
    }

    /// <summary>
    /// Clients talk to the first read-write host ("host:port") on the configured DefaultDb, all
    /// through one connection that is opened on the first GetClient.
    /// </summary>
    public class PooledRedisClientManager
    {
        private readonly string _host;
        private readonly RedisClientManagerConfig _config;
        private readonly Lazy<ConnectionMultiplexer> _connection;

        public PooledRedisClientManager(IEnumerable<string> readWriteHosts, IEnumerable<string> readOnlyHosts,
            RedisClientManagerConfig config)
        {
            _host = readWriteHosts.First();
            _config = config;
            _connection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(_host));
        }

        public IRedisClient GetClient()
        {
            return new RedisClient(_connection.Value.GetDatabase((int)_config.DefaultDb));
        }

        private class RedisClient : IRedisClient
        {
            private readonly IDatabase _database;

            public RedisClient(IDatabase database)
            {
                _database = database;
            }

            public long Db => _database.Database;

            public void SetValue(string key, string value)
            {
                _database.StringSet(key, value);
            }

            public string GetValue(string key)
            {
                return _database.StringGet(key);
            }

            public void Dispose()
            {
            }
        }
    }
}
