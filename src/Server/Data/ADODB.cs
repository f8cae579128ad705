/*
 * Implements the DB query API over ADO.NET interfaces, leaving provider specifics (connection
 * creation, data adapter, insert-id retrieval and parameter objects) to subclasses through the
 * abstract underscore members. Each query method gets a command from CreateCommand, which takes
 * the lazily opened connection from the Connection property and enlists it in the current
 * transaction. The command then goes to Act, which sets its text and parameters, runs a callback
 * and disposes it. Parameters may be a sequence, a string-keyed dictionary or an anonymous object,
 * mapped by AssignParams. One connection per instance lives in _Connection until Dispose closes
 * it.
 */
namespace Alvotia.EasySocket.Server.Data
{
    using System;
    using System.Data;
    using System.Reflection;
    using System.Collections.Generic;

    using Alvotia.EasySocket.Common;

    public abstract class ADODB : DB
    {
        /// <summary>
        /// Transaction handed out by Transact; commands are enlisted in it only while its
        /// DbTransaction is non-null.
        /// </summary>
        protected Transaction _CurrentTransaction;

        /// <summary>
        /// Created and opened on first access of Connection; set back to null by Dispose, so the
        /// next access builds a new one.
        /// </summary>
        protected IDbConnection _Connection;

        protected abstract IDbConnection _CreateConnection(string connectionString);

        protected abstract IDbDataAdapter _CreateDataAdaptar(IDbCommand command);

        /// <summary>
        /// Runs the insert and returns the generated id, which Insert passes straight to its
        /// caller.
        /// </summary>
        protected abstract long _ExecuteInsert(IDbCommand command);

        /// <summary>
        /// Positional form, called for each item of a sequence by AssignParams; the keyed overload
        /// receives names that already start with @.
        /// </summary>
        protected abstract void _AddParam(IDbCommand command, object param);

        protected abstract void _AddParam(IDbCommand command, string key, object param);

        public ADODB(string connectionString) : base(connectionString)
        {
        }

        public override IDataReader Read(string sql, object _params = null)
        {
            IDataReader reader = null;
            // The reader is captured by the callback so it can be returned once Act has finished.
            Act(this.CreateCommand(), sql, _params, cmd =>
            {
                reader = cmd.ExecuteReader();
            });
            return reader;
        }

        public override IDataReader ReadOne(string sql, object _params = null)
        {
            IDataReader reader = this.Read(sql, _params);
            // Advances to the first row, so a non-null result is already positioned on it; with no
            // rows the reader is disposed and null is returned.
            if (!reader.Read())
            {
                reader.Dispose();
                return null;
            }

            return reader;
        }

        public override DataTable SelectTable(string sql, object _params = null)
        {
            DataSet data = new DataSet();
            Act(this.CreateCommand(), sql, _params, cmd =>
            {
                IDbDataAdapter adapter = this._CreateDataAdaptar(cmd);
                adapter.Fill(data);
            });
            // Fill adds each result set as a table; Tables[0] is the first, so a statement that
            // yields no result set leaves no table and this indexing throws.
            return data.Tables[0];
        }

        /// <summary>
        /// Same fill as SelectTable, returning only the rows of the first table.
        /// </summary>
        public override DataRowCollection Select(string sql, object _params = null)
        {
            DataSet data = new DataSet();
            Act(this.CreateCommand(), sql, _params, cmd =>
            {
                IDbDataAdapter adapter = this._CreateDataAdaptar(cmd);
                adapter.Fill(data);
            });
            return data.Tables[0].Rows;
        }

        public override long Insert(string sql, object _params = null)
        {
            // Replaced by the value of _ExecuteInsert; errors propagate out of Act, so the caller
            // sees -1 only if the subclass returns it.
            long lastInsertedId = -1;
            Act(this.CreateCommand(), sql, _params, cmd =>
            {
                lastInsertedId = this._ExecuteInsert(cmd);
            });
            return lastInsertedId;
        }

        public override int Run(string sql, object _params = null)
        {
            int rowsAffected = -1;
            Act(this.CreateCommand(), sql, _params, cmd =>
            {
                rowsAffected = cmd.ExecuteNonQuery();
            });
            return rowsAffected;
        }

        /// <summary>
        /// The first matching form wins. Any IEnumerable&lt;object&gt; adds positional parameters
        /// in order; by covariance this matches object[] or List&lt;string&gt; but not int[] or a
        /// string. An IDictionary&lt;string, object&gt; adds named parameters. Otherwise the object
        /// must be an anonymous type, whose public properties become named parameters. Anything
        /// else, such as a string or an int[], throws ArgumentException.
        /// </summary>
        protected void AssignParams(IDbCommand cmd, object _params)
        {
            if (_params == null) return;
            IEnumerable<object> list = _params as IEnumerable<object>;
            if (list != null)
            {
                foreach (object param in list)
                {
                    this._AddParam(cmd, param);
                }

                return;
            }

            IDictionary<string, object> rv = _params as IDictionary<string, object>;
            if (rv != null)
            {
                foreach (KeyValuePair<string, object> kv in rv)
                {
                    string key = kv.Key;
                    // Names get an @ prefix unless they already start with one: "id" becomes
                    // "@id", "@id" stays as is, and an empty key becomes "@".
                    if (key.Length == 0 || key[0] != '@')
                    {
                        key = "@" + key;
                    }

                    object val = kv.Value;
                    this._AddParam(cmd, key, val);
                }

                return;
            }

            Type type = _params.GetType();
            if (!Util.IsAnonymousType(type)) throw new ArgumentException("Invalid parameters");

            // Properties are read by reflection in the order GetProperties returns them.
            foreach (PropertyInfo prop in type.GetProperties())
            {
                string key = prop.Name;
                if (key.Length == 0 || key[0] != '@')
                {
                    key = "@" + key;
                }

                object val = prop.GetValue(_params, null);
                this._AddParam(cmd, key, val);
            }
        }

        public override Transaction Transact()
        {
            Transaction t;
            // Only one transaction is active per connection. A nested call gets a Transaction
            // built on null so it does not start a second one; a finished one no longer counts.
            if (this._CurrentTransaction == null || this._CurrentTransaction.DbTransaction == null)
            {
                // Builds the Transaction on the current connection, opening it if needed, and
                // records it so that CreateCommand enlists later commands.
                t = new Transaction(this.Connection);
                this._CurrentTransaction = t;
            }
            else
            {
                t = new Transaction(null); // transaction already active for connection
            }

            return t;
        }

        protected delegate void CmdHanle(IDbCommand cmd);

        /// <summary>
        /// Shared pipeline of all query methods: the command is disposed in every case, and any
        /// failure from parameter binding or execution is logged with its stack trace and rethrown
        /// unchanged.
        /// </summary>
        protected void Act(IDbCommand cmd, string sql, object _params, CmdHanle handle)
        {
            try
            {
                cmd.CommandText = sql;
                if (_params != null)
                {
                    this.AssignParams(cmd, _params);
                }

                handle(cmd);
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("DB error {0}\n{1}", e.Message, e.StackTrace);
                throw;
            }
            finally
            {
                cmd.Dispose();
            }
        }

        private void CreateConnection()
        {
            try
            {
                // If construction succeeds but Open throws, _Connection still holds the unopened
                // object, and the next Connection access sees it as Closed and reopens it.
                this._Connection = this._CreateConnection(this.ConnectionString);
                this._Connection.Open();
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("database connection error {0}\n{1}", e.Message, e.StackTrace);
                throw;
            }
        }

        public override IDbConnection Connection
        {
            get
            {
                // Null means never created or already disposed; Closed is reopened in place;
                // Broken is closed and then reopened. Other states, such as Open, are returned as
                // they are.
                if (this._Connection == null)
                {
                    this.CreateConnection();
                }
                else if (this._Connection.State == ConnectionState.Closed)
                {
                    this._Connection.Open();
                    Log.GetLogger().ErrorFormat("database connection closted, open again!!!!");
                }
                else if (this._Connection.State == ConnectionState.Broken)
                {
                    this._Connection.Close();
                    this._Connection.Open();
                    Log.GetLogger().ErrorFormat("database connection Broken, open again!!!!");
                }

                return this._Connection;
            }
        }

        private IDbCommand CreateCommand()
        {
            IDbCommand cmd = this.Connection.CreateCommand();
            // Once the recorded transaction has no DbTransaction, commands run outside any
            // transaction.
            if (this._CurrentTransaction != null && this._CurrentTransaction.DbTransaction != null)
            {
                cmd.Transaction = this._CurrentTransaction.DbTransaction;
            }

            return cmd;
        }

        public override void Dispose()
        {
            // A second call does nothing; later queries through Connection create and open a new
            // connection.
            if (this._Connection != null)
            {
                this._Connection.Close();
                this._Connection = null;
            }
        }

        protected virtual void _OpenConnection(IDbConnection connection)
        {
            connection.Open();
        }

        protected virtual void _CloseConnection(IDbConnection connection)
        {
            connection.Close();
        }
    }
}
