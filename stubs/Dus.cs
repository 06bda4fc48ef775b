// Stand-in for the diagnostics library Ixvera.Proglibs.Dus: trace lines and error reports go to
// standard error; a fatal error or a failed assertion ends the process with exit code 1.
using System;
using System.Runtime.CompilerServices;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public static void Trace2(string message = "", [CallerMemberName] string member = "")
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {member}: {message}");
        }

        public static void NonFatalException(Exception e)
        {
            Console.Error.WriteLine("NON-FATAL EXCEPTION: " + e);
        }

        public static void Fatal(string message)
        {
            Console.Error.WriteLine("FATAL: " + message);
            Environment.Exit(1);
        }

        public static void FatalException(Exception e)
        {
            Fatal("exception: " + e);
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Fatal("assertion failed: " + message);
            }
        }
    }
}
