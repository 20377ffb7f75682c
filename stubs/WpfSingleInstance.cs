// Stand-in for WpfSingleInstanceByEventWaitHandle, which NuGet does not serve here: only the
// members the program calls.
using System;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace WpfSingleInstanceByEventWaitHandle
{
    /// <summary>
    /// One running instance per user, by a named EventWaitHandle.
    /// </summary>
    public static class WpfSingleInstance
    {
        private static EventWaitHandle _handle;

        /// <summary>
        /// The first instance waits for the signal of later starts and brings its main window to
        /// the front on each. A later start signals the first and ends its process at once, so
        /// the rest of its startup (main window, web server) does not run.
        /// </summary>
        public static void Make()
        {
            var name = Assembly.GetEntryAssembly().GetName().Name + "." + Environment.UserName + ".SingleInstance";
            _handle = new EventWaitHandle(false, EventResetMode.AutoReset, name, out var createdNew);
            if (!createdNew)
            {
                _handle.Set();
                Environment.Exit(0);
            }
            var dispatcher = Application.Current.Dispatcher;
            ThreadPool.RegisterWaitForSingleObject(_handle, (state, timedOut) => dispatcher.BeginInvoke(new Action(BringToFront)),
                null, Timeout.Infinite, false);
        }

        private static void BringToFront()
        {
            var window = Application.Current.MainWindow;
            if (window == null)
                return;
            window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
        }
    }
}
