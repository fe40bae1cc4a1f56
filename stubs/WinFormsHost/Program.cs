// Stands in for the WPF shell of the admin program (WpfApp, MainWindow : CustomRibbonWindow), which cannot run here:
// does what MainWindow does and launches the root editor as CustomRibbonWindow.Initialize<T> does, in a Windows
// Forms window. FeedbackServerMdiEditor.Run() names a WPF type and cannot run under Mono, so the window's Shown event
// calls what MdiEditor.Run() does (CompleteLaunch) directly.
using System;
using App.FeedbackServerApp;
using TELTATRO.AppKit;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        new FeedbackServerApplication().StartUpShared();
        FeedbackServerMdiEditor editor = MdiEditor.Launch<FeedbackServerMdiEditor>(Application.Shared);
        editor.Shown += delegate { editor.CompleteLaunch(); };
        System.Windows.Forms.Application.Run(editor);
    }
}
