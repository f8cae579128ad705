/*
 * Loads named SQL statements from an XML file once, at construction, and serves them by name. Each
 * sql element with a table attribute goes to SqlInfos with that prefix, any other to Sqls, and the
 * two dictionaries are looked up separately.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Alvotia.EasySocket.Common
{
    public class SqlInfo
    {
        public string Sql;
        public string TableNamePrefix;
    }

    public class SqlFile
    {
        private readonly string _xmlFile;
        private readonly Dictionary<string, string> _sqls;
        private readonly Dictionary<string, SqlInfo> _sqlInfos;

        public SqlFile(string xmlfile)
        {
            _xmlFile = xmlfile;
            _sqlInfos = new Dictionary<string, SqlInfo>();
            _sqls = new Dictionary<string, string>();
            Load(_xmlFile);
        }

        public Dictionary<string, string> Sqls
        {
            get { return _sqls; }
        }

        public Dictionary<string, SqlInfo> SqlInfos
        {
            get { return _sqlInfos; }
        }

        private void Load(string xmlfile)
        {
            var root = Util.LoadXmlConfig(xmlfile);
            foreach (var item in root.Elements("sql"))
            {
                string name = (string)item.Attribute("name");
                var table = (string)item.Attribute("table");
                if (table != null)
                {
                    // Names are trimmed on load, and a later element with the same name replaces
                    // an earlier one; lookups are exact and do not trim.
                    _sqlInfos[name.Trim()] = new SqlInfo() { Sql = item.Value, TableNamePrefix = table };
                }
                else
                {
                    _sqls[name.Trim()] = item.Value;
                }
            }
        }

        public SqlInfo Get(string name)
        {
            SqlInfo info;
            // Only SqlInfos is searched; names kept in Sqls are not found here.
            if (!_sqlInfos.TryGetValue(name, out info))
            {
                throw new ArgumentException("no sql with name " + name + " in file " + _xmlFile);
            }
            return info;
        }

        public string this[string name, params object[] _params]
        {
            get
            {
                string sql;
                if (!this.Sqls.TryGetValue(name, out sql))
                {
                    throw new ArgumentException("no sql with name " + name + " in file " + _xmlFile);
                }
                // With arguments the text passes through string.Format, so literal braces in it
                // must be doubled; without arguments it is returned unchanged.
                if (_params != null && _params.Length > 0)
                {
                    sql = string.Format(sql, _params);
                }
                return sql;
            }
        }

    }
}
