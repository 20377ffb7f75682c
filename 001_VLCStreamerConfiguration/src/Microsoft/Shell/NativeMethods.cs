/*
 * Wraps the Windows shell call that splits a command line into arguments. CommandLineToArgvW
 * copies each returned UTF-16 string into a managed array and then frees the native block with
 * LocalFree in a finally block, on failure as well. A message handler delegate type and an empty
 * WM enum are declared alongside.
 */
using System;
using System.Security;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Microsoft.Shell
{
    /// <summary>
    /// Window message ids; the handler delegate only passes them on.
    /// </summary>
    public enum WM : uint
    {
    }

    [SuppressUnmanagedCodeSecurity]
    static class NativeMethods
    {
        // Delegates for dynamic invoke.
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "CommandLineToArgvW")]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)]string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        //
        // Wrapper functions.
        //
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;

                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                // A zero pointer means the shell call failed and is turned into a Win32Exception;
                // the finally block still runs.
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                string[] result = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    // The native result is an array of pointers, so argument i sits i
                    // pointer-widths in; in a 64-bit process, i = 2 is read at byte 16.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                _LocalFree(argv);
            }
        }
    }
}
