namespace App.FeedbackServerApp
{
  using System.Drawing;
  using System.Windows.Forms;
  using TELTATRO.AppKit;

  /// <summary>
  /// Command to Import Data from Help System into Pulse Server database
  /// </summary>
  [FileCommandGroupAttribute]
  public class FileImportDataCommand : Command
  {
    /// <summary>
    /// Gets the text to display on the menu item
    /// </summary>
    /// <value>The menu title.</value>
    public override string MenuTitle
    {
      // The menu title and the tooltip use the same text.
      get { return "Import Feedback Data"; }
    }

    /// <summary>
    /// Gets the image to display in the menu item
    /// </summary>
    /// <value>The image.</value>
    public override Image Image
    {
      // The image is looked up in the resources tied to the Resources type under this key.
      get { return this.LoadImage(typeof(Resources), "FeedbackServer/FileImportDataCommand.Image"); }
    }

    /// <summary>
    /// Gets the text to display in the tooltip
    /// </summary>
    /// <value>The tool tip text.</value>
    public override string ToolTipText
    {
      get { return "Import Feedback Data"; }
    }

    /// <summary>
    /// Gets the type of display style the command should use when it's displayed on the toolstrip.
    /// </summary>
    /// <value>The display style.</value>
    public override ToolStripItemDisplayStyle DisplayStyle
    {
      // The image and the title are both shown on the toolstrip.
      get { return ToolStripItemDisplayStyle.ImageAndText; }
    }
  }
}
