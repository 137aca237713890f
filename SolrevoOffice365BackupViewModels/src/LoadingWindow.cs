/*
 * A small plain window, built in code without XAML, that says Loading while the wizard prepares
 * its selection steps. The caller shows it and closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Solrevo.Office365Backup.Views
{
    public class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            Title = "Loading";
            Width = 280;
            Height = 120;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new TextBlock
            {
                Text = "Loading...",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
