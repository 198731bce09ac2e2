using System.Runtime.InteropServices;

namespace HID_Library
{
    /// <summary>
    /// Start-up state and the OS calls that the library makes through libc.
    /// </summary>
    public static class Module1
    {
        public static bool startupDone = false;
        public static int startupCount;

        //the calling thread
        [DllImport("libc", EntryPoint = "pthread_self")]
        public static extern nuint GetCurrentThread();

        //sets a thread's priority; returns an error code, 0 on success
        [DllImport("libc", EntryPoint = "pthread_setschedprio")]
        public static extern int SetThreadPriority(nuint thread, int priority);

        //opens a receiver's device node; returns a file descriptor, -1 on failure
        [DllImport("libc")]
        public static extern int open(string path, int flags);
    }
}
