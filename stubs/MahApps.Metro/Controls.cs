// Stand-in for the MahApps.Metro package, which NuGet does not serve here: the two controls that
// the program's windows use, as plain WPF types.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    /// <summary>
    /// A small indeterminate progress bar in place of the spinning ring.
    /// </summary>
    public class ProgressRing : ProgressBar
    {
        public ProgressRing()
        {
            IsIndeterminate = true;
            Width = 40;
            Height = 10;
        }
    }
}
