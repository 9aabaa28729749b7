using System;

namespace Daybreak.Core
{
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

        public static T PerformBlockInTransaction<T>(Func<IntPtr, T> block) => throw new NotImplementedException();
    }
}
