/*
 * Describes a disposable database wrapper that runs SQL text with an optional parameter object.
 * Depending on the call, it returns a data reader, a table, rows, an insert result or an
 * affected-row count, or starts a Transaction.
 */
using System;
using System.Data;

namespace Alvotia.EasySocket.Server.Data
{
    public interface IDB : IDisposable
    {
        string ConnectionString { get; }

        IDbConnection Connection { get; }

        IDataReader Read(string sql, object _params = null);

        IDataReader ReadOne(string sql, object _params = null);

        DataTable SelectTable(string sql, object _params = null);

        DataRowCollection Select(string sql, object _params = null);

        DataRow SelectOne(string sql, object _params = null);

        long Insert(string sql, object _params = null);

        int Run(string sql, object _params = null);

        Transaction Transact();
    }
}
