/*
 * Supplies the SQLite pieces of ADODB: the connection, the data adapter, the parameters and the id
 * of an inserted row.
 */
using System.Data;
using System.Data.SQLite;

namespace Alvotia.EasySocket.Server.Data
{
    public class SQLite : ADODB
    {
        public SQLite(string connectionString) : base(connectionString)
        {
        }

        protected override IDbConnection _CreateConnection(string connectionString)
        {
            return new SQLiteConnection(connectionString);
        }

        protected override IDbDataAdapter _CreateDataAdaptar(IDbCommand command)
        {
            // Given a command of another type, the as cast passes null to the adapter.
            return new SQLiteDataAdapter(command as SQLiteCommand);
        }

        protected override long _ExecuteInsert(IDbCommand command)
        {
            command.ExecuteNonQuery();
            // LastInsertRowId is kept per connection, so it reflects the most recent insert made
            // on that connection.
            return ((SQLiteConnection) command.Connection).LastInsertRowId;
        }

        protected override void _AddParam(IDbCommand command, object param)
        {
            var pram = new SQLiteParameter
            {
                Value = param
            };
            ((SQLiteCommand) command).Parameters.Add(pram);
        }

        protected override void _AddParam(IDbCommand command, string key, object param)
        {
            ((SQLiteCommand) command).Parameters.AddWithValue(key, param);
        }
    }
}
