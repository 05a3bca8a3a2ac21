using System;
using System.Linq;
using System.Windows;

namespace CyraVik;

public class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var filePath = e.Args.FirstOrDefault();
        var window = new MainWindow(filePath);
        MainWindow = window;
        window.Show();
    }

    [STAThread]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
    public static void Main()
    {
        new App().Run();
    }
}
