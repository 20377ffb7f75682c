using System;
using System.Runtime.InteropServices;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Keeps Windows from going to sleep while conversions run.
    /// </summary>
    public static class SleepService
    {
        [Flags]
        private enum ExecutionState : uint
        {
            SystemRequired = 0x00000001,
            Continuous = 0x80000000
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState state);

        public static void TurnSleepOff()
        {
            try
            {
                // Continuous keeps the request in force until the next call. SystemRequired
                // without it would only reset the idle timer once. Failures are ignored.
                SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired);
            }
            catch
            {
            }
        }

        public static void TurnSleepOn()
        {
            try
            {
                // Continuous alone replaces the earlier SystemRequired, so the system may sleep
                // again.
                SetThreadExecutionState(ExecutionState.Continuous);
            }
            catch
            {
            }
        }
    }
}
