/*
 * Reads the install directory from DAYBREAK_INSTALL_DIR on every access; it is null when the
 * variable is unset.
 */
using System;

namespace Daybreak.Core
{
    public static class Constants
    {
        public static class Paths
        {
            public static string InstallDirectory => Environment.GetEnvironmentVariable("DAYBREAK_INSTALL_DIR");
        }
    }
}
