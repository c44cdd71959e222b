/*
 * Opens the main window after routing unhandled UI-thread exceptions to a message box.
 */
using System.Windows;

namespace Evtedor.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (s, a) =>
        {
            MessageBox.Show(a.Exception.Message, "Evtedor — unable to complete action");
            // Marking it handled keeps the application running after the message.
            a.Handled = true;
        };
        new MainWindow().Show();
    }
}
