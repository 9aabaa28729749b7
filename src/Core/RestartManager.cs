using System;

namespace Daybreak.Core
{
    public static class RestartManager
    {
        public class RestartManagerException : Exception
        {
            public RestartManagerException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        public static void ShutDownObstacles(string path) => throw new NotImplementedException();
    }
}
