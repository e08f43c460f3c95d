using System;
using System.Windows;

namespace PstConverter.Desktop
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // The window is made once the application runs, as StartupUri would, so its async start
            // continues on the UI thread.
            var app = new Application();
            app.Startup += (sender, e) => new MainWindow().Show();
            app.Run();
        }
    }
}
