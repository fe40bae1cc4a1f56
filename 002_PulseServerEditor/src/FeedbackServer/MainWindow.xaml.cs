/*
 * Starts the shared feedback-server application, then loads the window's XAML and hosts the
 * feedback server MDI editor in the ribbon window. It also declares a File ribbon command that
 * supplies only a title and tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Windows.Controls.Ribbon;
using TELTATRO.AppKit;
using App.FeedbackServerApp;

namespace App.FeedbackServer
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : CustomRibbonWindow
  {
    public MainWindow()
    {
      // Runs before Initialize below, which is handed TELTATRO.AppKit.Application.Shared.
      new FeedbackServerApplication().StartUpShared();

      InitializeComponent();

      Initialize<FeedbackServerMdiEditor>(TELTATRO.AppKit.Application.Shared, mRibbon, mFormsHost);
    }
  }

  [FileCommandGroupAttribute]
  public class FileSetAdminPasswordCommand : Command
  {
    public override string MenuTitle { get { return "Set Admin Password"; } }
    public override string ToolTipText { get { return "Set the password for the PulseAdmin account"; } }
  }

}
