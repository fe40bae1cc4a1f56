using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App.FeedbackServerApp;
using TELTATRO.AppKit;
using TELTATRO.LiveHelpServerKit;

namespace BackEnd.Tests
{
    /// <summary>Starts the admin program as its Windows Forms host does, and fills in its dialogs.</summary>
    internal static class AdminProgram
    {
        /// <summary>Starts the program and waits (60 s at the most) until it shows what is expected.</summary>
        public static FeedbackServerMdiEditor Start(Func<FeedbackServerMdiEditor, bool> shown)
        {
            // Same start as the host's Main: the shared application is started first, then the
            // editor is launched with Application.Shared.
            new FeedbackServerApplication().StartUpShared();
            FeedbackServerMdiEditor editor = MdiEditor.Launch<FeedbackServerMdiEditor>(TELTATRO.AppKit.Application.Shared);
            // Run() cannot be used, so CompleteLaunch hangs on Shown as in the host; it is
            // subscribed before Show so the first Shown is not missed.
            editor.Shown += delegate { editor.CompleteLaunch(); };
            editor.Show();
            Stopwatch watch = Stopwatch.StartNew();
            // No Application.Run loop exists here, so DoEvents pumps messages while waiting. After
            // 60 s the editor is returned even if the condition never held, and the caller's
            // asserts then fail.
            while (!shown(editor) && watch.Elapsed.TotalSeconds < 60)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            return editor;
        }

        /// <summary>Starts the program on the fixture's site and waits until the configuration editor shows its pages.</summary>
        public static FeedbackServerMdiEditor StartOnSite(PulseServerFixture server)
        {
            server.CreateController();
            PulseDatabaseController.ClearShared();
            // The users page is filled once mUsersCount reads "Count: n"; a missing control or
            // null text counts as not yet.
            return Start(editor => editor.Controls.Find("mUsersCount", true).FirstOrDefault()?.Text.StartsWith("Count") == true);
        }

        /// <summary>Acts on a dialog of type T once it is shown (also inside a modal loop).</summary>
        public static void WhenShown<T>(Action<T> act) where T : Form
        {
            // A Windows Forms timer ticks on the UI thread, so it also fires inside a dialog's
            // modal loop or during Start's DoEvents.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                T form = System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    // Disposed before act, so nested message loops that act starts cannot run the
                    // handler a second time.
                    timer.Dispose();
                    act(form);
                }
            };
            timer.Start();
        }
    }
}
