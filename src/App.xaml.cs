using System.Windows;

namespace StoreLiveQuickInstaller
{
    public partial class App : Application
    {
    }
}
