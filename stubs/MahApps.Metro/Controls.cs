// Stand-in for the MahApps.Metro package, which NuGet does not serve here: the two controls that
// the program's windows use, as plain WPF types.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class ProgressRing : Control
    {
    }
}
