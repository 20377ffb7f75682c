namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog { }
}
