/*
 * Starts a WPF application whose main window receives the first command-line argument, if any, as
 * a file path.
 */
using System;
using System.Linq;
using System.Windows;

namespace CyraVik;

public class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Null when the program is started without arguments; any arguments after the first are
        // ignored.
        var filePath = e.Args.FirstOrDefault();
        var window = new MainWindow(filePath);
        MainWindow = window;
        window.Show();
    }

    /// <summary>
    /// WPF requires the UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        new App().Run();
    }
}
