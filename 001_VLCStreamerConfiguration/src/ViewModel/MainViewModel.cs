/*
 * Empty MvvmLight view model that adds no state or behaviour.
 */
using GalaSoft.MvvmLight;

namespace VLC_Streamer_Configuration.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {
        }
    }
}
