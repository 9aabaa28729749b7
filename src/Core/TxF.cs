/*
 * Emulates kernel transactions for Io on this host. PerformBlockInTransaction opens an id, runs
 * the caller's block with it, then commits or rolls back. During the block, Io calls Record to add
 * an undo action, and optionally a commit action, to that id's Transaction. Closing an id removes
 * it from the shared table first, so any later Find or Record with it throws. Both ending paths
 * run their actions newest first, and all of them run even when some fail. Backup directories are
 * removed after a commit, and after a rollback only if every undo step succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Daybreak.Core
{
    /// <summary>
    /// Windows' kernel transactions can't be had on this host. A transaction here is an id under
    /// which Io records how to undo each change it makes; a rollback undoes them newest first, a
    /// commit removes the backups they kept.
    /// </summary>
    public static class TxF
    {
        public class TxfCreateException : Exception
        {
            public TxfCreateException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        public class TxfCommitException : Exception
        {
            public TxfCommitException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        public class TxfRollbackException : Exception
        {
            public TxfRollbackException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        internal class Transaction
        {
            /// <summary>
            /// Undo steps and commit steps in the order they were recorded. They are run from the
            /// end of each list.
            /// </summary>
            public readonly List<Action> Undo = new List<Action>();
            public readonly List<Action> Commit = new List<Action>();
            public readonly Dictionary<ulong, string> BackupDirectories = new Dictionary<ulong, string>();
        }

        /// <summary>
        /// Open transactions by id. Every access is made under a lock on this dictionary.
        /// </summary>
        private static readonly Dictionary<IntPtr, Transaction> Transactions = new Dictionary<IntPtr, Transaction>();
        private static long lastTransactionId;

        public static T PerformBlockInTransaction<T>(Func<IntPtr, T> block)
        {
            // Ids count up from 1 atomically, so concurrent callers never get the same id.
            var transaction = new IntPtr(Interlocked.Increment(ref lastTransactionId));
            lock (Transactions)
                Transactions.Add(transaction, new Transaction());

            T result;
            try
            {
                result = block(transaction);
            }
            catch (Exception e)
            {
                // If the rollback itself fails, its TxfRollbackException propagates in place of
                // the block's exception.
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Rolling back transaction {transaction}: {e.Message}");
                Rollback(transaction);
                throw;
            }

            // Runs only when the block returned normally. A commit failure is raised after the
            // block's result was produced, so the result is lost.
            Commit(transaction);
            return result;
        }

        internal static Transaction Find(IntPtr transaction)
        {
            lock (Transactions)
            {
                if (!Transactions.TryGetValue(transaction, out var found))
                    throw new Io.IoException($"No open transaction {transaction}.");
                return found;
            }
        }

        internal static void Record(IntPtr transaction, Action undo, Action commit = null)
        {
            var found = Find(transaction);
            // Each transaction is locked on its own, so recording into one id does not wait on the
            // table lock held by others.
            lock (found)
            {
                found.Undo.Add(undo);
                if (commit != null)
                    found.Commit.Add(commit);
            }
        }

        private static Transaction Close(IntPtr transaction)
        {
            lock (Transactions)
            {
                // Throws if the id is not open, for example when Commit or Rollback is reached
                // twice for the same id.
                var found = Transactions[transaction];
                Transactions.Remove(transaction);
                return found;
            }
        }

        private static void Commit(IntPtr transaction)
        {
            var found = Close(transaction);
            var failure = RunNewestFirst(found.Commit);
            // Backups are dropped even when a commit step failed, since the changes themselves are
            // kept.
            RemoveBackupDirectories(found);
            if (failure != null)
                throw new TxfCommitException($"Unable to commit transaction {transaction}.", failure);
        }

        private static void Rollback(IntPtr transaction)
        {
            var found = Close(transaction);
            var failure = RunNewestFirst(found.Undo);
            // On a failed undo the backups are left in place and their folders are named in the
            // message, because they may be the only copy of the changed data.
            if (failure != null)
                throw new TxfRollbackException(
                    $"Unable to roll back transaction {transaction}; backups are kept in " +
                    $"{string.Join(", ", found.BackupDirectories.Values)}.", failure);
            RemoveBackupDirectories(found);
        }

        /// <summary>
        /// Runs every action from the last to the first, logging each failure. It returns the first
        /// exception caught, which comes from the newest failing step, or null when all succeed.
        /// </summary>
        private static Exception RunNewestFirst(List<Action> actions)
        {
            Exception first = null;
            for (var i = actions.Count - 1; i >= 0; i--)
            {
                try
                {
                    actions[i]();
                }
                catch (Exception e)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Transaction step failed: {e}");
                    first = first ?? e;
                }
            }

            return first;
        }

        private static void RemoveBackupDirectories(Transaction transaction)
        {
            foreach (var directory in transaction.BackupDirectories.Values)
            {
                try
                {
                    // Non-recursive delete: a folder that still has entries makes this throw, and
                    // the folder is then logged and kept.
                    Directory.Delete(directory, false);
                }
                catch (Exception e)
                {
                    Lumberjack.Log(Lumberjack.Severity.Warning, $"Leaving transaction backups in '{directory}': {e.Message}");
                }
            }
        }
    }
}
