using VLC_Streamer_Configuration.SettingsService;
using GalaSoft.MvvmLight;
using System.Windows.Threading;
namespace VLC_Streamer_Configuration.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    internal class ViewModelLocator
    {
        /// <summary>
        /// Static, so every locator instance and MainStatic share one view model.
        /// </summary>
        private static MainWindowViewModel _main;
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // Builds the view model only if none exists yet; later locators reuse the same one.
            CreateMain();
        }

        /// <summary>
        /// Provides a static access to the main view model.
        /// <para>
        /// See also the non-static <see cref="Main" />
        /// property.
        /// </para>
        /// </summary>
        public static MainWindowViewModel MainStatic
        {
            get
            {
                // Rebuilds the view model after ClearMain has set it to null.
                if (_main == null)
                {
                    CreateMain();
                }

                return _main;
            }
        }

        /// <summary>
        /// Provides an access to the main view model.
        /// <para>
        /// See also the static <see cref="MainStatic" />
        /// property.
        /// </para>
        /// </summary>
        public MainWindowViewModel Main
        {
            get
            {
                return MainStatic;
            }
        }

        /// <summary>
        /// Clears the main view model so that it is created anew on next access.
        /// </summary>
        public static void ClearMain()
        {
            // The next read of Main or MainStatic, or the next locator constructed, creates a
            // fresh instance.
            _main = null;
        }

        public static void CreateMain()
        {
            if (_main == null)
            {
                _main = new MainWindowViewModel();
            }
        }
    }
}
