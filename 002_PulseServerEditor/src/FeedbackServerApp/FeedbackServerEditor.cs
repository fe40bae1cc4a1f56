/*
 * Edits the Pulse server configuration as a properties editor. Every property read and write goes
 * through the configuration held by the root FeedbackServerMdiEditor. The editor loads three
 * property pages and saves directly to that configuration rather than to a file. After a save, if
 * the SQL Server is a local Express instance, it restarts the maintenance Windows service, or
 * offers to start it if stopped. The editor is disabled while the shared registry has no
 * PulseServerWebSite value, and it cannot be closed.
 */
using System;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Design;
using System.ServiceProcess;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.LiveHelpServerKit;
using B3.InstallFeedbackServerKit;
using TELTATRO.SqlKit;

namespace App.FeedbackServerApp
{
	/// <summary>
	/// Summary description for FeedbackServerEditor.
	/// </summary>
	public class FeedbackServerEditor : PropertiesEditor
  {
    protected override void BuildToolStrips1()
    {
      base.BuildToolStrips1();
    }

    protected override void BuildStandardToolStripItems (ToolStrip strip)
    {
      base.BuildStandardToolStripItems(strip);
    }

    public override object GetDefaultValue(PropertyPath path, object defValue)
    {
      // Defaults and writes go straight to Configuration with no null check, unlike TryGetProperty
      // below.
      return Configuration.GetDefaultValue(path, defValue);
    }

    public override void SetProperty(PropertyPath path, object value)
    {
      Configuration.SetProperty(path, value);
    }

    public override object TryGetProperty(PropertyPath path, object defValue)
    {
      // For the path attribute/PulseServerWebSite, the value is read from the shared machine
      // registry instead of the configuration. This lets it be shown even when Configuration is
      // null.
      if (path[0] == "attribute" && path[1] == "PulseServerWebSite")
        return Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", (string)defValue);

      if (Configuration == null)
        return defValue;

      return Configuration.TryGetProperty(path, defValue);
    }

    protected override void LoadPropertyPages()
    {
      // This name must match one of the page names passed to AddPage below.
      StartupPage = "Basic";

      PropertiesDialog.AddPage(new BasicDialogPage(), "Basic"); // Add your property pages.
      PropertiesDialog.AddPage(new UsersDialogPage(), "Users");
      PropertiesDialog.AddPage(new MaintenanceDialogPage(), "Maintenance");
    }
		
    protected override void OnOpened()
    {
			base.OnOpened ();
    }

    protected override void OnReopened(IUrl url)
    {
      base.OnReopened(url);
      // Empties the property bag and reloads the pages from it, so values kept from the previous
      // opening are dropped.
      PropertiesDialog.PropertyBag.Clear();
      PropertiesDialog.ReloadFromPropertyBag(PropertiesDialog.PropertyBag);
    }

    /// <summary>
    /// Together with HasFileBackend being false and SaveTo ignoring its url, no file name is ever
    /// requested.
    /// </summary>
    protected override bool NeedsSaveAs()
    {
      return false;
    }

    /// <summary>
    /// Saves the web site configuration.
    /// </summary>
    /// <param name="url">Not used; the configuration is saved to its own location.</param>
    public override bool SaveTo(IUrl url)
    {
      // Returns true whenever Save returns without throwing. Exceptions from Save reach the
      // caller.
      Configuration.Save();
      return true;
    }
    
    protected override void OnSaved()
    {
      // Check if the SQL server instance is an express instance.
      if (SqlHelpers.IsLocal(Configuration.SQLServer) && SqlHelpers.TryIsSqlExpress(Configuration.SQLServer, Configuration.SQLUsername, Configuration.SQLPassword))
      {
	      // Runs only for a local Express instance. A running service is stopped, waited on for up
	      // to 10 seconds, and started again once it reports Stopped. A stopped service is started
	      // only if the user agrees. Any other state, such as a pending one, is left alone.
	      using(ServiceController sc = new ServiceController("TorbeTra Pulse Management Service"))
	      {
	        if (sc.Status == ServiceControllerStatus.Running)
	        {
	          sc.Stop();
	          sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
	          if (sc.Status == ServiceControllerStatus.Stopped)
	            sc.Start();
	          else
	            throw new Exception("Restarting SQL Server Express maintenance service failed.");
	        }
	        else if (sc.Status == ServiceControllerStatus.Stopped)
	        {
	          if (UA.ConfirmYesNo("The SQL Server Express maintenance Windows service is not running. Would you like to start it now (recommended)?"))
	            sc.Start();
	        }
	      }
      }

      // Runs after the service handling. An exception thrown above means this line is never
      // reached.
      base.OnSaved();
    }

		public override string RegistryRoot
		{
			get
			{
				return "PulseServerConfigurationEditor";
			}
		}

    public override string TypeLabel
    {
      get { return "Pulse Server Configuration"; }
    }

    public FeedbackServerWebSiteConfiguration Configuration
    {
      // This direct cast throws InvalidCastException if the root editor is another type, whereas
      // BasicDialogPage uses an as-cast.
      get { return ((FeedbackServerMdiEditor)RootEditor).Configuration; }
    }

    public override string ClosePromptTitle
    {
      get { return "Pulse Server Configuration"; }
    }

		// Constructs the object:
		public FeedbackServerEditor()
		{
      SupportsFind = false; // Change if you need to support searching.
      ClientSize = new System.Drawing.Size(300, 150); // Set the initial size of the editing area, in pixels.
      // Fits SaveTo, which writes the configuration itself instead of a file.
      HasFileBackend = false;
    }
    
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }
		
    /// <summary>
    /// Initializes the Command Objects.
    /// </summary>
		public override void Init()
		{
      base.Init ();
    }

    protected override void PostInitCapabilities()
    {
      // Most Editors support standard Editor <b>Tool Strips</b> (Menu, Tool and Status), 
      // but this simple one doesn't:
      CanUseToolStrips = false;

      // Prevents the user from closing this editor.
      CanClose = false;
    }
    
    protected override void UpdateLocalUI()
    {
      base.UpdateLocalUI();
      // Recomputed on each UI update. A missing or empty PulseServerWebSite value disables the
      // whole editor, and any non-empty value enables it.
      Enabled = !String.IsNullOrEmpty(Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null));
    }

    public override bool OnCommand(CommandContext cc)
    {
      return base.OnCommand(cc);
    }
	}
}
