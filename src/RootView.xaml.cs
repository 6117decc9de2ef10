/*
 * Main window of the setup UI. It binds to a RootViewModel and closes the engine's splash screen
 * once loaded. It runs its own dispatcher loop in Run until the window closes, which shuts the
 * loop down and lets Ets4Setup.Run continue.
 */
using System.Windows;

namespace Cyteza.Ets4.Setup
{
    /// <summary>
    /// Interaction logic for RootView.xaml
    /// </summary>
    public partial class RootView : Window
    {
        public RootView(RootViewModel viewModel)
        {
            DataContext = viewModel;
            Loaded += (sender, e) =>
            {
                Ets4Setup.Model.Engine.CloseSplashScreen();
            };

            Closed += (sender, e) =>
            {
                Dispatcher.InvokeShutdown();
            };
            this.InitializeComponent();
        }

        public void Run()
        {
            var command = Ets4Setup.Model.Command;
            // In passive display the window is still shown, so Loaded fires and the splash closes.
            // It has zero size, no chrome and no taskbar entry, and is hidden right after Show.
            if (command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Passive)
            {
                this.Width = 0;
                this.Height = 0;
                WindowStyle = WindowStyle.None;
                ShowInTaskbar = false;
                ShowActivated = false;
            }

            Show();

            if (command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Passive)
            {
                this.Visibility = Visibility.Hidden;
            }

            System.Windows.Threading.Dispatcher.Run();
        }
    }
}
