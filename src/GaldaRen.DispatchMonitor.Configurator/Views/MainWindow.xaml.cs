/*
 * Creates the main window and binds its controls to the injected view model through DataContext.
 */
using GaldaRen.DispatchMonitor.Configurator.ViewModels;

namespace GaldaRen.DispatchMonitor.Configurator.Views
{
    public partial class MainWindow : System.Windows.Window
    {
        public MainWindow(IMainWindowViewModel mainWindowViewModel)
        {
            InitializeComponent();
            this.DataContext = mainWindowViewModel;
        }
    }
}
