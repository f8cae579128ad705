/*
 * Wraps one IDbTransaction begun on the given connection, or none when the connection is null.
 * Commit commits at most once, and Dispose rolls back unless Commit was called, so a using block
 * without Commit undoes its work.
 */
using System;
using System.Data;

namespace Alvotia.EasySocket.Server.Data
{
    public class Transaction : IDisposable
    {
        private bool _Committed;

        public Transaction(IDbConnection connection)
        {
            if (connection != null)
            {
                DbTransaction = connection.BeginTransaction();
            }
        }

        public IDbTransaction DbTransaction { get; private set; }

        /// <summary>
        /// A second Commit does nothing; with no DbTransaction, Commit only marks the object
        /// committed, so Dispose skips the rollback.
        /// </summary>
        public void Commit()
        {
            if (_Committed)
            {
            }
            else
            {
                _Committed = true;
                _Commit();
            }
        }

        /// <summary>
        /// A finished transaction drops its DbTransaction, so its connection can begin another.
        /// </summary>
        public void Dispose()
        {
            if (!_Committed)
            {
                if (DbTransaction != null)
                {
                    DbTransaction.Rollback();
                }
            }
            DbTransaction = null;
        }

        void _Commit()
        {
            if (DbTransaction != null)
            {
                DbTransaction.Commit();
                DbTransaction = null;
            }
        }
    }
}
