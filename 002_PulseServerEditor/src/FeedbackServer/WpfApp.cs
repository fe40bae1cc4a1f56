/*
 * Starts a WPF application whose first window is loaded from MainWindow.xaml.
 */
namespace App.FeedbackServer
{
  using System;
  using System.Windows;

  public class WpfApp : Application
  {
    public void InitializeComponent()
    {
      this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
    }

    [STAThread]
    public static void Main()
    {
      WpfApp app = new WpfApp();
      // Must precede Run, which opens StartupUri.
      app.InitializeComponent();
      app.Run();
    }
  }
}
