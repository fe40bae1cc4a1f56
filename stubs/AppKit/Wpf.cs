// Stand-in for the maker's WPF shell: TELTATRO.AppKit.CustomRibbonWindow and the ribbon of B3.RibbonKit
// (Microsoft.Windows.Controls.Ribbon.Ribbon). They build, but WPF cannot run here; the Windows Forms host
// (stubs/WinFormsHost) stands in for this shell at run time.
using System.Windows;
using System.Windows.Forms.Integration;

namespace TELTATRO.AppKit
{
    /// <summary>The WPF main window: a ribbon above the root Windows Forms editor.</summary>
    public class CustomRibbonWindow : Window
    {
        /// <summary>
        /// Launches the root editor T (MdiEditor.Launch) inside formsHost and runs it once the window is loaded. The
        /// editor's commands show in its own menu and tool strip; the ribbon holds nothing more.
        /// </summary>
        protected void Initialize<T>(Application application, Microsoft.Windows.Controls.Ribbon.Ribbon ribbon, WindowsFormsHost formsHost)
            where T : MdiEditor, new()
        {
            T editor = MdiEditor.Launch<T>(application);
            editor.TopLevel = false;
            editor.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            formsHost.Child = editor;
            Title = editor.ComputeTitle();
            Loaded += delegate { editor.Run(); };
        }
    }
}

namespace Microsoft.Windows.Controls.Ribbon
{
    /// <summary>The ribbon of the WPF shell.</summary>
    public class Ribbon : System.Windows.Controls.Control
    {
    }
}
