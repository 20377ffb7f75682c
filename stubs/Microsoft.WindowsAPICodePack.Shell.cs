namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellLibrary { }
}
