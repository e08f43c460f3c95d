using System;
using System.Windows;

namespace PstConverter.Desktop
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            new Application().Run(new MainWindow());
        }
    }
}
