/*
 * Drives the server's data layer against live backends. One scenario runs the DB wrapper's insert,
 * read, map, transaction and positional-parameter calls on SQLite and MySQL. Other tests parse
 * database, cluster, Redis and Elasticsearch XML settings and check the clients they produce. The
 * last test checks the event logger's file naming, size rotation and appending. DB, Redis and ES
 * are set up through static Initialize calls, so each test initialises them before it calls Get.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Alvotia.EasySocket.Server.Data;
using Alvotia.EasySocket.Server.Net;
using Elasticsearch.Net;
using StackExchange.Redis;
using Xunit;
using static Alvotia.EasySocket.Tests.TestSupport;

namespace Alvotia.EasySocket.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Runs one scenario on any open DB; autoIncrement is the dialect's keyword for a generated
        /// key, which is why inserts below can expect ids 1, 2, 3 in order.
        /// </summary>
        private static void Exercise(DB db, string autoIncrement)
        {
            // An eight-hex-character random suffix keeps runs against a shared server from
            // colliding on the table name.
            var table = "items_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            db.Run($"CREATE TABLE {table} (id INTEGER PRIMARY KEY {autoIncrement}, name VARCHAR(20), made DATETIME)");
            var made = new DateTime(2024, 1, 31, 10, 0, 0);
            var insert = $"INSERT INTO {table} (name, made) VALUES (@name, @made)";
            // Insert returns the new row's id, and parameters can come from an anonymous object's
            // properties.
            Assert.Equal(1, db.Insert(insert, new { name = "a", made }));
            // Dictionary keys bind with or without the leading "@": "name" and "@made" both reach
            // their placeholders.
            Assert.Equal(2, db.Insert(insert, new Dictionary<string, object> { { "name", "b" }, { "@made", made } }));
            // DBNull.Value stores SQL NULL, which the reads at id 3 depend on.
            Assert.Equal(3, db.Insert(insert, new { name = "c", made = DBNull.Value }));

            using (var reader = db.ReadOne($"SELECT name, made FROM {table} WHERE id = @id", new { id = 3 }))
            {
                Assert.Equal("c", reader.GetString("name"));
                // A NULL column reads as null through GetString, while Get with a fallback returns
                // that fallback instead.
                Assert.Null(reader.GetString("made"));
                Assert.Equal(made, reader.Get("made", made));
            }
            // ReadOne gives null rather than an empty reader when no row matches, as SelectOne
            // does below.
            Assert.Null(db.ReadOne($"SELECT name FROM {table} WHERE id = 99"));
            Assert.Equal(3, db.SelectTable($"SELECT * FROM {table}").Rows.Count);
            Assert.Equal("a", db.SelectOne($"SELECT name FROM {table} WHERE id = @id", new { id = 1 }).Get<string>("name"));
            Assert.Null(db.SelectOne($"SELECT name FROM {table} WHERE id = 99"));
            var names = new List<string>();
            db.WhileRead($"SELECT name FROM {table} ORDER BY id", null, r => names.Add(r.GetString("name")));
            Assert.Equal(new List<string> { "a", "b", "c" }, names);
            // Rows whose mapper returns null are left out of the list, so "b" is skipped.
            Assert.Equal(new List<string> { "a", "c" }, db.ReadToList($"SELECT name FROM {table} ORDER BY id", null,
                r => r.GetString("name") == "b" ? null : r.GetString("name")));

            // PreviewMapRows hands each row to the callback as a mutable dictionary and keeps what
            // it returns; the DATETIME comes back formatted as a string with milliseconds.
            var mapped = DB.PreviewMapRows(db.Select($"SELECT name, made FROM {table} WHERE id = 1"),
                row => { row["name"] = row["name"] + "!"; return row; });
            var first = (IDictionary<string, object>)mapped.Single();
            Assert.Equal(("a!", "2024-01-31 10:00:00.000"), (first["name"], first["made"]));
            Assert.True(((IDictionary<string, object>)DB.MapRows(db.Select($"SELECT made FROM {table} WHERE id = 3")).Single())["made"].IsDBNull());

            // A statement with a side effect runs once.
            var count = db.Select($"INSERT INTO {table} (name) VALUES ('once'); SELECT COUNT(*) AS n FROM {table}");
            // Three earlier rows plus the one inserted here make 4, so a second run of the INSERT
            // would show up as 5.
            Assert.Equal(4L, Convert.ToInt64(count[0]["n"]));

            using (db.Transact())
            {
                db.Insert(insert, new { name = "rolled back", made });
            }
            using (var transaction = db.Transact())
            {
                db.Insert(insert, new { name = "kept", made });
                transaction.Commit();
            }
            db.Insert(insert, new { name = "after", made });
            Assert.Equal(new List<string> { "a", "b", "c", "once", "kept", "after" },
                db.ReadToList($"SELECT name FROM {table} ORDER BY id", null, r => r.GetString("name")));
            // Run returns the affected row count: six rows survive, because the rolled-back insert
            // is gone.
            Assert.Equal(6, db.Run($"UPDATE {table} SET name = 'x'"));
            // "?" placeholders bind by position from an object array; the returned id feeds both
            // lookup styles that follow.
            var id = db.Insert($"INSERT INTO {table} (name) VALUES (?)", new object[] { "positional" });
            Assert.Equal("positional", db.SelectOne($"SELECT name FROM {table} WHERE id = ?", new object[] { id })["name"]);
            Assert.Equal("positional", db.SelectOne($"SELECT name FROM {table} WHERE id = @id", new { id })["name"]);
            db.Run($"DROP TABLE {table}");
        }

        [Fact]
        public void DatabasesReadWriteAndTransact()
        {
            // The first argument names the default config, so DB.Get() with no name opens "lite".
            DB.Initialize("lite", new Dictionary<string, DBConfig>
            {
                { "lite", new DBConfig { Name = "lite", Type = "sqlite", Source = "Data Source=" + Path.GetTempFileName() } },
                { "maria", new DBConfig { Name = "maria", Type = "MySQL", Source = MySqlConnection } }
            });
            using (var lite = (DB)DB.Get())
                Exercise(lite, "AUTOINCREMENT");
            using (var maria = (DB)DB.Get("maria"))
                Exercise(maria, "AUTO_INCREMENT");
            Assert.Equal("a\\'b", MySQL.EscapeString("a'b"));
            // An unknown config name and an unsupported type name both raise ArgumentException.
            Assert.Throws<ArgumentException>(() => DB.Get("none"));
            Assert.Throws<ArgumentException>(() => DB.Get("Oracle", "x"));
            // An OleDB handle can be created, but running a statement throws
            // PlatformNotSupportedException.
            using (var ole = DB.Get("OleDB", "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=x.mdb"))
                Assert.Throws<PlatformNotSupportedException>(() => ole.Run("SELECT 1"));
        }

        [Fact]
        public void DatabaseConfigsAndClusterRead()
        {
            var configs = new DatabaseConfigs();
            // Parses databases, helper commands and backup settings from one element; default
            // picks the main entry.
            configs.Read(XElement.Parse(
                "<databases default='main'>" +
                "<database name='main' id='1' type='MySQL' source='Server=127.0.0.1' label='Main' />" +
                "<database name='log' id='2' type='SQLite' source='Data Source=log.db' />" +
                "<commands base-mysql-args='-uroot'><command name='dump' exe='mysqldump' args='main' />" +
                "<command name='pack' exe='7z' args='a x.7z' /></commands>" +
                "<backup interval='1h30m' /></databases>"));
            Assert.Equal("main", configs.Default);
            Assert.Equal(("SQLite", 2), (configs.GetItem("log").Type, configs.GetItem("log").Id));
            // base-mysql-args is put in front of the mysqldump command's args but not of the 7z
            // command's.
            Assert.Equal("-uroot main", configs.Commands["dump"].Args);
            Assert.Equal("a x.7z", configs.Commands["pack"].Args);
            // "1h30m" is 90 minutes, or 90 × 60 × 1000 = 5,400,000 ms.
            Assert.Equal(5400000, configs.Backup.Interval);
            // No backup path is given, yet Read leaves an existing directory behind.
            Assert.True(Directory.Exists(configs.Backup.Path));
            // A commands block with no database entry is rejected; a non-numeric id fails as a
            // FormatException.
            Assert.Throws<ArgumentException>(() => new DatabaseConfigs().Read(XElement.Parse("<databases><commands /></databases>")));
            Assert.Throws<FormatException>(() => new DatabaseConfigs().Read(XElement.Parse("<databases><database name='x' id='one' /></databases>")));

            var cluster = new Cluster();
            cluster.Read(XElement.Parse("<cluster id='3' utc-offset='3600000' tag='t' name='n' />"));
            Assert.Equal((3, 3600000, "t", "n"), (cluster.Id, cluster.UtcOffset, cluster.Tag, cluster.Name));
        }

        [Fact]
        public void RedisClientsUseTheConfiguredHostAndDatabase()
        {
            // An unknown host type throws during Initialize.
            Assert.Throws<InvalidOperationException>(() => Redis.Initialize(XElement.Parse(
                "<redises><redis name='bad'><host addr='x' type='bogus' /></redis></redises>")));
            Redis.Initialize(XElement.Parse(
                $"<redises><redis name='cache' db='2' maxWritePoolSize='4'><host addr='{RedisHost}' />" +
                $"<host addr='{RedisHost}' type='readonly' /></redis></redises>"));
            var key = "easysocket:test:" + Guid.NewGuid();
            using (var client = Redis.Get("cache"))
            {
                // The db attribute selects the Redis database number the client works on.
                Assert.Equal(2, client.Db);
                client.SetValue(key, "value");
                Assert.Equal("value", client.GetValue(key));
            }
            // A separate StackExchange.Redis connection confirms the value landed in database 2
            // and not in database 0, then deletes the key.
            using (var own = ConnectionMultiplexer.Connect(RedisHost))
            {
                Assert.Equal("value", (string)own.GetDatabase(2).StringGet(key));
                Assert.False(own.GetDatabase(0).KeyExists(key));
                own.GetDatabase(2).KeyDelete(key);
            }
            // Looking a client up by an integer still yields one on database 2.
            using (var byServer = Redis.Get(5))
                Assert.Equal(2, byServer.Db);

            var configs = new RedisConfigs();
            // Reinitialising from a parsed RedisConfigs replaces the earlier setup; with
            // default='1' the nameless Get returns a client on database 1.
            configs.Read(XElement.Parse($"<redises><redis name='other' default='1'><host addr='{RedisHost}' /></redis></redises>"));
            Redis.Initialize(configs);
            using (var client = Redis.Get())
                Assert.Equal(1, client.Db);
        }

        [Fact]
        public void ElasticsearchClientsUseTheConfiguredNodes()
        {
            var configs = new ElasticsearchesConfigs();
            configs.Read(XElement.Parse(
                "<elastic-searches index-prefix='game'>" +
                "<elastic-search name='logs' sniff='true'><uri value='http://127.0.0.1:9200' /><uri value='http://127.0.0.1:9201' /></elastic-search>" +
                "<elastic-search name='stats'><uri value='http://127.0.0.1:9202' /></elastic-search></elastic-searches>"));
            // With no default attribute, the first entry becomes the default.
            Assert.Equal("logs", configs.Default);
            ES.Initialize(configs);
            var pool = ES.Get().Settings.ConnectionPool;
            // sniff='true' yields a sniffing pool over both URIs, and an entry without it gets a
            // static pool.
            Assert.IsType<SniffingConnectionPool>(pool);
            Assert.Equal(new[] { 9200, 9201 }, pool.Nodes.Select(n => n.Uri.Port).OrderBy(p => p));
            Assert.IsType<StaticConnectionPool>(ES.Get("stats").Settings.ConnectionPool);
            // GetIndex joins the index-prefix and the name with a hyphen; with no name it returns
            // the prefix alone.
            Assert.Equal("game-log", ES.GetIndex("log"));
            Assert.Equal("game", ES.GetIndex());
            // Assert.Throws matches the exact type, so an unknown name must throw a plain
            // Exception.
            Assert.Throws<Exception>(() => ES.Get("none"));
        }

        [Fact]
        public void EventLoggerWritesOneFilePerPrefixAndDayAndRotates()
        {
            string Read(string file)
            {
                // FileShare.ReadWrite lets the file be read while the logger still holds it open
                // for writing.
                if (!File.Exists(file)) return null;
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(stream).ReadToEnd();
            }

            var dir = Path.Combine(Path.GetTempPath(), "events-" + Guid.NewGuid().ToString("N"));
            var day = DateTime.Now.ToString("yyyy-MM-dd");
            var logger = EventLogger.Get();
            // Files are named {id}.game.{prefix}.{index}.{day}; the third argument is a size limit
            // that moves writes to the next index.
            logger.Init(dir, 7, 10);
            logger.WriteLog("pay", "0123456789AB");
            WaitFor(() => Read($"{dir}/7.game.pay.0.{day}") == "0123456789AB");
            // The first file already holds 12 bytes, over the limit of 10, so "C" starts index 1.
            logger.WriteLog("pay", "C");
            WaitFor(() => Read($"{dir}/7.game.pay.1.{day}") == "C");
            logger.WriteLog("bag", "x");
            WaitFor(() => Read($"{dir}/7.game.bag.0.{day}") == "x");
            logger.Flush();
            logger.WriteLog("pay", "D");
            // After Flush, the next "pay" write appends to the current index-1 file, giving "CD".
            WaitFor(() => Read($"{dir}/7.game.pay.1.{day}") == "CD");

            // Without a size limit the index part is dropped from the file name.
            logger.Init(dir, 8);
            logger.WriteLog("day", "whole day");
            WaitFor(() => Read($"{dir}/8.game.day.{day}") == "whole day");
            logger.Flush();
        }
    }
}
