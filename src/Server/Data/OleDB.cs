/*
 * Supplies the OLE DB pieces of ADODB: the connection, the data adapter and the parameters.
 * _ExecuteInsert runs the statement and returns -1, with no inserted id read back.
 */
using System.Data;
using System.Data.OleDb;

namespace Alvotia.EasySocket.Server.Data
{
    public class OleDB : ADODB
    {
        public OleDB(string connectionString) : base(connectionString)
        {
        }

        protected override IDbConnection _CreateConnection(string connectionString)
        {
            return new OleDbConnection(connectionString);
        }

        protected override IDbDataAdapter _CreateDataAdaptar(IDbCommand cmd)
        {
            return new OleDbDataAdapter((OleDbCommand) cmd);
        }

        protected override long _ExecuteInsert(IDbCommand cmd)
        {
            cmd.ExecuteNonQuery();
            return -1;
        }

        protected override void _AddParam(IDbCommand cmd, object param)
        {
            var pram = new OleDbParameter();
            pram.Value = param;
            ((OleDbCommand) cmd).Parameters.Add(pram);
        }

        /// <summary>
        /// OLE DB binds parameters by position, so the key does not pick a placeholder; parameters
        /// must be added in the order they appear in the SQL.
        /// </summary>
        protected override void _AddParam(IDbCommand cmd, string key, object param)
        {
            ((OleDbCommand) cmd).Parameters.AddWithValue(key, param);
        }
    }

}
