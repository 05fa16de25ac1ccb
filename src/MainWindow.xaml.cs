/*
 * Window code-behind; the constructor only loads the layout declared in XAML.
 */
using System.Windows;

namespace EpicQuestLauncher
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
