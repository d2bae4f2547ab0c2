using System.Windows;

namespace HybridProviderInstaller
{
    /// <summary>
    /// The installer's start: App.xaml opens Installer.xaml.
    /// </summary>
    public partial class App : Application
    {
    }
}
