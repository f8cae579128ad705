/*
 * Supplies the MySQL pieces of ADODB (connection, data adapter, parameters and inserted id) and
 * runs every query through one cached MySqlCommand. Each query method passes the command to
 * PrepareCommand, which sets the SQL, the parameters and any current transaction. The method then
 * reads Command again to execute, so it gets any replacement made during preparation. All query
 * methods except Read log the SQL and the error and rethrow.
 */
using System;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;
using Alvotia.EasySocket.Common;

namespace Alvotia.EasySocket.Server.Data
{
    public class MySQL : ADODB
    {
        private MySqlCommand _command;
        /// <summary>
        /// The cached command is reused only while _Connection is open; otherwise it is disposed
        /// and a new one is made from Connection.
        /// </summary>
        private MySqlCommand Command
        {
            get
            {
                if (_command != null)
                {
                    if (_Connection.State == ConnectionState.Open)
                        return _command;
                    _command.Dispose();
                }
                _command = ((MySqlConnection)Connection).CreateCommand();
                return _command;
            }
        }

        public MySQL(string connectionString) : base(connectionString)
        {
        }

        public override IDataReader Read(string sql, object _params = null)
        {
            PrepareCommand(Command, sql, _params);
            // Errors from Read reach the caller without logging here; ReadOne, which calls it,
            // logs them.
            return Command.ExecuteReader();
        }

        /// <summary>
        /// Leaves the reader on the first row, or disposes it and returns null when the query gives
        /// no rows; the caller must dispose a returned reader.
        /// </summary>
        public override IDataReader ReadOne(string sql, object _params = null)
        {
            try
            {
                var rdr = Read(sql, _params);
                if (!rdr.Read())
                {
                    rdr.Dispose();
                    return null;
                }
                return rdr;
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("DB error sql:{0} {1}\n{2}", sql, e.Message, e.StackTrace);
                throw;
            }
        }

        public override DataTable SelectTable(string sql, object _params = null)
        {
            try
            {
                DataSet dataSet = new DataSet();
                PrepareCommand(Command, sql, _params);
                IDbDataAdapter dataAdapter = _CreateDataAdaptar(Command);
                dataAdapter.Fill(dataSet);
                // A statement that returns no result set leaves the DataSet without tables, so
                // Tables[0] throws; the error is logged and rethrown.
                return dataSet.Tables[0];
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("DB error sql:{0} {1}\n{2}", sql, e.Message, e.StackTrace);
                throw;
            }
        }

        public override DataRowCollection Select(string sql, object _params = null)
        {
            try
            {
                // An error in SelectTable is logged there and again here before it reaches the
                // caller.
                return SelectTable(sql, _params).Rows;
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("DB error sql:{0} {1}\n{2}", sql, e.Message, e.StackTrace);
                throw;
            }
        }

        public override long Insert(string sql, object _params = null)
        {
            try
            {
                PrepareCommand(Command, sql, _params);
                return _ExecuteInsert(Command);
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("DB error sql:{0} {1}\n{2}", sql, e.Message, e.StackTrace);
                throw;
            }
        }

        public override int Run(string sql, object _params = null)
        {
            try
            {
                PrepareCommand(Command, sql, _params);
                return Command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("DB error sql:{0} {1}\n{2}", sql, e.Message, e.StackTrace);
                throw;
            }
        }

        public override void Dispose()
        {
            if (_Connection != null)
            {
                _Connection.Close();
                _Connection = null;
            }
            if (_command != null)
            {
                _command.Dispose();
                _command = null;
            }
        }

        protected override IDbConnection _CreateConnection(string connectionString)
        {
            return new MySqlConnection(connectionString);
        }

        protected override IDbDataAdapter _CreateDataAdaptar(IDbCommand cmd)
        {
            return new MySqlDataAdapter((MySqlCommand)cmd);
        }

        protected override long _ExecuteInsert(IDbCommand cmd)
        {
            cmd.ExecuteNonQuery();
            return ((MySqlCommand)cmd).LastInsertedId;

        }

        /// <summary>
        /// An unnamed parameter is bound by position; PrepareCommand replaces a command that has
        /// held parameters before it is reused.
        /// </summary>
        protected override void _AddParam(IDbCommand cmd, object param)
        {
            MySqlParameter pram = new MySqlParameter
            {
                Value = param
            };
            ((MySqlCommand)cmd).Parameters.Add(pram);
        }

        protected override void _AddParam(IDbCommand cmd, string key, object param)
        {
            ((MySqlCommand)cmd).Parameters.AddWithValue(key, param);
        }

        protected void PrepareCommand(IDbCommand command, string sql, object _params)
        {
            // MySql.Data keeps a command's positional mode after Parameters.Clear, so a command
            // that held parameters is replaced before a named statement can reach it.
            if (command.Parameters.Count > 0)
            {
                _command.Dispose();
                _command = null;
                // Reading Command while _command is null builds a fresh command, which callers
                // then get when they read Command again after this method.
                command = Command;
            }
            command.CommandText = sql;
            command.Parameters.Clear();
            if (_params != null) AssignParams(command, _params);
            // A current transaction with a live DbTransaction is attached so the statement runs
            // inside it; a finished Transaction has DbTransaction null and is skipped.
            if (_CurrentTransaction != null && _CurrentTransaction.DbTransaction != null)
                command.Transaction = _CurrentTransaction.DbTransaction;
        }

        /// <summary>
        /// Escapes text with MySqlHelper for SQL built by hand; values passed through _params are
        /// sent as parameters instead.
        /// </summary>
        public static string EscapeString(string str)
        {
            return MySqlHelper.EscapeString(str);
        }
    }
}
