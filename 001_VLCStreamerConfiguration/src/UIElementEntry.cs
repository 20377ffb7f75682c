/*
 * Pairs a WPF UIElement with an ApplicationSettings page value and a boolean flag, holding no
 * logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using VLC_Streamer_Core.SettingsService;
using VLC_Streamer_Core.LibraryService;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using Ookii.Dialogs.Wpf;
using System.Windows.Threading;
using Hobbyist_Core.NetworkServices;
using FluidKit.Controls;
using FluidKit.Helpers;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// As a struct, a default instance has a null Element, the page enum's zero value and HideOnly
    /// false.
    /// </summary>
    public struct UIElementEntry
    {
        public UIElement Element;
        public ApplicationSettings.ApplicationPage Page;
        public bool HideOnly;
    }
}
