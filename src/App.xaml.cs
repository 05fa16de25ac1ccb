using System.Windows;

namespace EpicQuestLauncher
{
    public partial class App : Application
    {
    }
}
