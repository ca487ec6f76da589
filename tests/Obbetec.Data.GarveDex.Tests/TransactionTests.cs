/*
 * Checks that work survives only when its transaction commits, first with explicit
 * ObbetecTransaction objects and then with ambient TransactionScope blocks. Count opens a fresh
 * connection each time, so it sees only committed rows, and its COUNT(*) comes back as a long.
 */
using System;
using System.Data;
using System.Transactions;
using Xunit;
using IsolationLevel = System.Data.IsolationLevel;

namespace Obbetec.Data.GarveDex.Tests
{
    public class TransactionTests
    {
        static object Count(TempDatabase db)
        {
            using (ObbetecConnection connection = db.Open())
                return new ObbetecCommand("SELECT COUNT(*) FROM t", connection).ExecuteScalar();
        }

        [Fact]
        public void CommitKeepsRowsAndRollbackRemovesThem()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, "CREATE TABLE t(a int)");
                using (ObbetecTransaction transaction = connection.BeginTransaction()) {
                    TempDatabase.Execute(connection, "INSERT INTO t VALUES(1)");
                    transaction.Commit();
                }
                // The rolled-back insert of 2 leaves one row, so Count returns 1L. ReadUncommitted
                // is refused with ArgumentException, and beginning a transaction on a closed
                // connection raises InvalidOperationException.
                using (ObbetecTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable)) {
                    TempDatabase.Execute(connection, "INSERT INTO t VALUES(2)");
                    transaction.Rollback();
                }
                Assert.Equal(1L, Count(db));
                Assert.Throws<ArgumentException>(() => connection.BeginTransaction(IsolationLevel.ReadUncommitted));
                connection.Close();
                Assert.Throws<InvalidOperationException>(() => connection.BeginTransaction());
            }
        }

        [Fact]
        public void TransactionScopeKeepsOnlyCompletedWork()
        {
            using (var db = new TempDatabase()) {
                using (ObbetecConnection connection = db.Open())
                    TempDatabase.Execute(connection, "CREATE TABLE t(a int)");
                // This scope calls Complete, so the insert of 1 is kept when the scope is
                // disposed.
                using (var scope = new TransactionScope()) {
                    using (ObbetecConnection connection = db.Open())
                        TempDatabase.Execute(connection, "INSERT INTO t VALUES(1)");
                    scope.Complete();
                }
                // A connection closed inside the scope is released once the scope ends.
                db.Open("Open Mode=exclusive").Dispose();
                // Without Complete, the scope rolls back when it is disposed, which leaves the
                // count at 1.
                using (new TransactionScope()) {
                    using (ObbetecConnection connection = db.Open())
                        TempDatabase.Execute(connection, "INSERT INTO t VALUES(2)");
                }
                db.Open("Open Mode=exclusive").Dispose();
                Assert.Equal(1L, Count(db));
            }
        }
    }
}
