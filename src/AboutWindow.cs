using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PstConverter.Desktop
{
    /// <summary>
    /// About dialog, built in code like the export progress window: the program's title, its
    /// version and a button that closes it.
    /// </summary>
    public class AboutWindow : Window
    {
        public AboutWindow()
        {
            string programTitle = Application.Current.MainWindow.Title;
            Title = "About " + programTitle;
            Width = 360;
            Height = 190;
            Icon = new BitmapImage(new Uri("pack://application:,,,/favicon gradient.png"));
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = System.Windows.Media.Brushes.White;

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20) };
            stack.Children.Add(new TextBlock { Text = programTitle, FontSize = 16, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 15) });
            stack.Children.Add(new Button { Content = "OK", Width = 90, IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center });
            Content = stack;
        }
    }
}
