using System;

namespace Tallavel.Utilities
{
    public static class SystemUtility
    {
        public static bool IsRunningAsAdministrator()
        {
            // True when the process runs elevated on Windows or as root elsewhere.
            return Environment.IsPrivilegedProcess;
        }
    }
}
