using System.Threading;

namespace Tallavel.Utilities
{
    public static class AppMutex
    {
        /// <summary>
        /// The Global\ prefix makes the name one for the whole machine; without it a launch from
        /// another terminal session would not see the mutex.
        /// </summary>
        public const string DefaultAppMutexName = "Global\\Tallavel.AgentShell";

        /// <summary>
        /// The mutex is owned by its creator; createdNew tells whether this call created it.
        /// </summary>
        public static Mutex CreateMutex(string name, out bool createdNew, out object syncLock)
        {
            syncLock = new object();
            return new Mutex(true, name, out createdNew);
        }

        public static void DisposeMutex(Mutex mutex, string name, bool createdNew)
        {
            if (createdNew)
            {
                mutex.ReleaseMutex();
            }
            mutex.Dispose();
        }
    }
}
