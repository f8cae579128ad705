/*
 * Defines the database abstraction, a static registry of named configurations and implementation
 * types, and Elasticsearch configuration and client access. DB.Initialize must run first: it
 * stores the default name and config map and registers each loaded subclass of DB by class name.
 * DB.Get then resolves a config name to a type and source and constructs a new instance. DB also
 * supplies reader and row helpers built on the abstract query methods. ElasticsearchesConfigs.Read
 * parses an XML section into named connection configs, which ES.Initialize stores for ES.Get and
 * ES.GetIndex.
 */
namespace Alvotia.EasySocket.Server.Data
{
    using System;
    using System.Xml.Linq;
    using System.Data;
    using System.Reflection;
    using System.Collections;
    using System.Collections.Generic;

    using Alvotia.EasySocket.Common;

    /// <summary>
    /// One named database entry; DB.Get uses only Type, matched against registered class names, and
    /// Source, passed to the implementation's constructor.
    /// </summary>
    public class DBConfig
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Source { get; set; }

        public string Label { get; set; }
    }

    public abstract class DB : IDB, IDisposable
    {
        /// <summary>
        /// Config name used when DB.Get is called without a name; set by Initialize.
        /// </summary>
        private static string _defaultDatabase;

        private static Dictionary<string, DBConfig> _configs;

        /// <summary>
        /// Maps class names to DB subclasses, filled by Initialize under both the exact and the
        /// lower-case name.
        /// </summary>
        private static readonly Dictionary<string, Type> Implementations = new Dictionary<string, Type>();

        public string ConnectionString { get; protected set; }

        public virtual IDbConnection Connection { get; protected set; }

        protected DB(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        public abstract IDataReader Read(string sql, object _params = null);

        public abstract IDataReader ReadOne(string sql, object _params = null);

        /// <summary>
        /// Materializes the whole result through Select and returns the first row, or null when
        /// there are none.
        /// </summary>
        public DataRow SelectOne(string sql, object _params = null)
        {
            DataRowCollection rows = this.Select(sql, _params);
            return rows.Count < 1 ? null : rows[0];
        }

        public void WhileRead(string sql, object _params, Action<IDataReader> action)
        {
            // The reader is disposed when the loop ends or when action throws.
            using (IDataReader dr = this.Read(sql, _params))
            {
                while (dr.Read())
                {
                    action(dr);
                }
            }
        }

        public List<T> ReadToList<T>(string sql, object _params, Func<IDataReader, T> converter)
        {
            List<T> list = new List<T>();
            using (IDataReader dr = this.Read(sql, _params))
            {
                while (dr.Read())
                {
                    T obj = converter(dr);
                    // Null results from converter are skipped, so the list can be shorter than the
                    // row count.
                    if (obj != null) list.Add(obj);
                }
            }

            return list;
        }

        public abstract DataTable SelectTable(string sql, object _params = null);

        public abstract DataRowCollection Select(string sql, object _params = null);

        public abstract long Insert(string sql, object _params = null);

        public abstract int Run(string sql, object _params = null);

        public static void Initialize(string defaultDatabase, Dictionary<string, DBConfig> configs)
        {
            _defaultDatabase = defaultDatabase;
            _configs = configs;

            Type baseType = typeof (DB);
            // Only assemblies already loaded at this point are scanned. Abstract subclasses such
            // as ADODB are registered too, though Get cannot instantiate them.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    foreach (var type in assembly.GetTypes())
                    {
                        if (!type.IsSubclassOf(baseType)) continue;

                        Implementations[type.Name] = type;
                        // For example, a class FooDB is found under "FooDB" and "foodb" but not
                        // under "FOODB"; a later class with the same name replaces an earlier one.
                        Implementations[type.Name.ToLower()] = type;
                    }
                }
                catch (Exception ex)
                {
                    // An assembly whose types cannot be loaded is logged and skipped, and the scan
                    // goes on.
                    Log.GetLogger().WarnFormat("assembly {0} get types failed {1}", assembly, ex.Message);
                }
            }
        }

        public static IDB Get(string name = null)
        {
            if (name == null)
            {
                name = _defaultDatabase;
            }

            DBConfig cfg;
            try
            {
                // A missing name, a null name with no default, or a map never set by Initialize
                // all land in the catch and become the same ArgumentException.
                cfg = _configs[name];
            }
            catch (Exception)
            {
                throw new ArgumentException("Database '" + name + "' not defined");
            }

            return Get(cfg.Type, cfg.Source);
        }

        public static IDB Get(string type, string source)
        {
            Type t;
            if (!Implementations.TryGetValue(type, out t))
            {
                throw new ArgumentException("Unknown database type " + type);
            }

            // Requires a public constructor taking a single string; each call returns a new
            // instance, which the caller owns and disposes.
            return (DB)Activator.CreateInstance(t, source);
        }

        public abstract Transaction Transact();

        public abstract void Dispose();

        public delegate object FieldModifier(object val);

        public delegate IDictionary<string, object> RowModifier(IDictionary<string, object> kvs);

        /// <summary>
        /// Each item must be a DataRow, or the foreach cast throws. For each row a dictionary is
        /// keyed by column name and fieldModifier is applied to every value first. Then rowModifier
        /// may replace the whole dictionary, and its return value is added as is.
        /// </summary>
        public static List<object> MapRows(IEnumerable rows, FieldModifier fieldModifier = null, RowModifier rowModifier = null)
        {
            var list = new List<object>();
            foreach (DataRow row in rows)
            {
                IDictionary<string, object> dict = new Dictionary<string, object>();
                var cols = row.Table.Columns;
                foreach (DataColumn col in cols)
                {
                    string name = col.ColumnName;
                    object value = row[name];
                    if (fieldModifier != null)
                    {
                        value = fieldModifier(value);
                    }

                    dict[name] = value;
                }

                if (rowModifier != null)
                {
                    dict = rowModifier(dict);
                }

                list.Add(dict);
            }

            return list;
        }

        public static List<object> PreviewMapRows(IEnumerable rows, RowModifier rowModifier = null)
        {
            return MapRows(rows, PreviewFieldModifier, rowModifier);
        }

        /// <summary>
        /// Turns DateTime values into text via Date.FullFormat; DBNull and all other values pass
        /// through unchanged.
        /// </summary>
        public static object PreviewFieldModifier(object val)
        {
            if (val is DateTime)
            {
                DateTime dt = (DateTime)val;
                val = Date.FullFormat(dt);
            }

            return val;
        }
    }

    public class ElasticsearchConfig
    {
        public Elasticsearch.Net.ConnectionConfiguration Config;

        public List<Uri> Uris=new List<Uri>();
    }

    public class ElasticsearchesConfigs
    {
        public string Default;

        public string IndexPrefix;

        public void Read(XElement elasticSearchesSection)
        {
            // Absent attributes read as null through the explicit XAttribute cast.
            this.Default = (string)elasticSearchesSection.Attribute("default");
            this.IndexPrefix = (string)elasticSearchesSection.Attribute("index-prefix");
            foreach (XElement node in elasticSearchesSection.Elements("elastic-search"))
            {
                string name = (string)node.Attribute("name");
                // Without a default attribute, the name of the first elastic-search element
                // becomes the default.
                if (this.Default == null)
                {
                    this.Default = name;
                }

                var config = new ElasticsearchConfig();
                foreach (XElement elem in node.Elements("uri"))
                {
                    // Each uri element needs an absolute value; a missing or malformed one throws
                    // and stops the read.
                    Uri url = new Uri((string)elem.Attribute("value"));
                    config.Uris.Add(url);
                }

                // Only the exact text "true" selects a sniffing pool; any other value, or no
                // attribute, gives a static pool over the same URIs.
                var connection =(string)node.Attribute("sniff")=="true"?new Elasticsearch.Net.SniffingConnectionPool(config.Uris): new Elasticsearch.Net.StaticConnectionPool(config.Uris);
                config.Config = new Elasticsearch.Net.ConnectionConfiguration(connection);
                // A repeated name replaces the earlier entry.
                Elasticsearches[name] = config;
            }
        }

        public Dictionary<string,ElasticsearchConfig> Elasticsearches = new Dictionary<string, ElasticsearchConfig>();
    }

    public class ES
    {
        /// <summary>
        /// Set by Initialize; every other member reads it through Configs, so they fail if called
        /// before it.
        /// </summary>
        private static ElasticsearchesConfigs _mConfigs;

        public static void Initialize(ElasticsearchesConfigs configs)
        {
            _mConfigs = configs;
        }

        protected static ElasticsearchesConfigs Configs
        {
            get { return _mConfigs; }
        }

        protected static ElasticsearchConfig GetConfig(string name = null)
        {
            if (name == null)
            {
                name = Configs.Default;
            }

            ElasticsearchConfig cfg;
            if (!Configs.Elasticsearches.TryGetValue(name, out cfg))
            {
                // Thrown for any name without an entry, including the default when that is
                // missing.
                throw new Exception("no elastic search config for name " + name);
            }

            return cfg;
        }

        public static Elasticsearch.Net.ElasticLowLevelClient Get(string name = null)
        {
            // A new low-level client is built on each call from the shared connection
            // configuration.
            return new Elasticsearch.Net.ElasticLowLevelClient(GetConfig(name).Config);
        }

        public static string GetIndex(string name = null)
        {
            if (name == null)
            {
                return Configs.IndexPrefix;
            }

            // For example, prefix "app" and name "orders" give "app-orders"; a null name gives the
            // bare prefix.
            return string.Format("{0}-{1}", Configs.IndexPrefix, name);
        }
    }
}
