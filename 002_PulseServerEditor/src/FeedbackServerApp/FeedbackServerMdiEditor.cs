/*
 * Hosts the server administration editor. It refuses to run without administrator rights, then
 * reads the registered web site path from the local machine registry to build a
 * FeedbackServerWebSiteConfiguration, or starts installation when no site is registered. That
 * configuration, held in mConfiguration, is the state every command reads: install creates and
 * saves it, uninstall clears it, and import, set admin password and uninstall stay disabled while
 * it is null. Each command handler fills in Enabled when the context is in update and does its
 * work otherwise, with all database and application pool work using the configuration's SQL Server
 * settings.
 */
using System;
using App.FeedbackServer;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using B3.FeedbackExplorerMdiEditorApi;
using B3.InstallFeedbackServerKit;
using B3.LiveHelpInstallerKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.SqlKit;
using System.Windows;
using TELTATRO.WebServiceKit;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using EditClearDataCommand = B3.FeedbackExplorerMdiEditorApi.EditClearDataCommand;
using System.Windows.Forms;
using System.Security;


namespace App.FeedbackServerApp
{
    public class FeedbackServerMdiEditor : MdiEditor
    {
        /// <summary>
        /// Null until the registry names a site or the install wizard returns a configuration, and
        /// set back to null by a successful uninstall.
        /// </summary>
        FeedbackServerWebSiteConfiguration mConfiguration;

        public override string RegistryRoot
        {
            get
            {
                return "PulseConfigurationServerMdiEditor";
            }
        }

        public FeedbackServerWebSiteConfiguration Configuration
        {
            get
            {
                return mConfiguration;
            }
            set
            {
                mConfiguration = value;
            }
        }

        /// <summary>
        /// Earlier SQL Server connection values, copied into the setup wizard each time the install
        /// command runs.
        /// </summary>
        private string SqlServerOld
        {
            get;
            set;
        }

        private string DatabaseNameOld
        {
            get;
            set;
        }

        private string SqlUsernameOld
        {
            get;
            set;
        }

        private string SqlPasswordOld
        {
            get;
            set;
        }


        /// <summary>
        /// These flags are set in the constructor, so they are already in place when Init and Run
        /// are called. HelpSystemCSHID gives the editor its help context.
        /// </summary>
        public FeedbackServerMdiEditor()
        {
            this.SupportsFind = false;

            this.ReadOnly = false;
            this.ClientSize = new System.Drawing.Size(800, 600);

            this.HasFileBackend = false;
            this.AutoReloadDocuments = false;

            this.AutoHideMainTabs = true;

            this.HelpSystemCSHID = "Feedback_Server_Admin";
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// The help manual is loaded from the embedded resource before the base initialization
        /// runs.
        /// </summary>
        public override void Init()
        {
            IUrl helpUrl = new Url("resources:FeedbackServer.mchelpf/Manual.mchelp");
            this.TryLoadHelpSystem(helpUrl);

            base.Init();
        }

        /// <summary>
        /// When the license registration changes and a configuration exists, the user is told, the
        /// newly entered key is copied into the configuration and the configuration is saved at
        /// once. With no configuration, only the base handler runs.
        /// </summary>
        public override void OnApplicationRegistrationChanged()
        {
            if (this.Configuration != null)
            {
                this.UA.ConfirmOK("The Pulse configuration file will now be automatically saved.");

                this.Configuration.FeedbackServerKey = TELTATRO.AppKit.Application.Shared.LicenseController.EnteredKey;
                this.Configuration.Save();
            }

            base.OnApplicationRegistrationChanged();
        }

        public override string ComputeTitle()
        {
            return GlobalVariables.ProgramTitle;
        }

        protected override void BuildToolStrips1()
        {
            base.BuildToolStrips1();
        }


        /// <summary>
        /// The base toolbar items are not added. The strip gets only the install, uninstall and
        /// import commands, and their enabled state comes from the handlers below.
        /// </summary>
        protected override void BuildStandardToolStripItems(System.Windows.Forms.ToolStrip strip)
        {
            new FileInstallFeedbackServerCommand().AddTo(this, strip);
            new FileUninstallFeedbackServerCommand().AddTo(this, strip);
            new FileImportDataCommand().AddTo(this, strip);
        }

        /// <summary>
        /// Without administrator rights the editor shuts itself down instead of running. The splash
        /// window is closed before the message is shown, and the WPF application is shut down if
        /// one exists. The primary editor is then closed with pane layout autosave turned off, so
        /// this session's layout is not saved. base.Run is reached only when running as
        /// administrator.
        /// </summary>
        public override void Run()
        {
            if (!GlobalVariables.IsRunningAsAdministrator)
            {
                Editor.CloseSplashWindow();
                string msg = String.Format("{0} must be run as an administrator. Please log in as an administrator and try again. If you are using Windows Vista or Windows 7 and UAC (User Access Control) is enabled, you should disable UAC or right-click the {0} shortcut and select \"Run as administrator\".", GlobalVariables.ProgramTitle);
                this.UA.ConfirmOK(msg);
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Shutdown();
                }
                if (TELTATRO.AppKit.Application.Shared.PrimaryEditor != null)
                {
                    TELTATRO.AppKit.Application.Shared.PrimaryEditor.AutoSavePaneLayout = false;
                    TELTATRO.AppKit.Application.Shared.PrimaryEditor.Close();
                }

                return;
            }
            base.Run();
        }

        protected override void OnAfterRootEditorLaunched()
        {
            base.OnAfterRootEditorLaunched();

            // The registry value holds the web site path. When it is present, a configuration is
            // built from that path with "/" as the second argument.
            string feedbackServerWebSite = TELTATRO.CoreKit.Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
            if (feedbackServerWebSite != null)
            {
                mConfiguration = new FeedbackServerWebSiteConfiguration(feedbackServerWebSite, "/");
            }
            // With no registered site and no configuration, the install command is invoked through
            // the command router and no editor is opened here. After a completed wizard, the
            // install handler opens the editor itself.
            if (mConfiguration == null)
            {
                CommandRouter.TryInvoke(this, this, new FileInstallFeedbackServerCommand());
                return;
            }
            // The editor instance is carried in the Tag of an empty Url instead of being named by
            // a path. Install opens it the same way.
            FeedbackServerEditor editor = new FeedbackServerEditor();
            Url url = new Url();
            url.Tag = editor;
            this.OpenContainedEditor(url);
        }




        /// <summary>
        /// Routes commands by their runtime type to the handlers below, both for the update query
        /// and for execution. Any other command falls through to the base editor.
        /// </summary>
        public override bool OnCommand(CommandContext cc)
        {
            if (cc.Command is FileInstallFeedbackServerCommand)
            {
                return this.OnFileInstallFeedbackServerCommand(cc);
            }
            if (cc.Command is FileUninstallFeedbackServerCommand)
            {
                return this.OnFileUninstallFeedbackServerCommand(cc);
            }
            else if (cc.Command is FileImportDataCommand)
            {
                return this.OnFileImportDataCommand(cc);
            }
            else if (cc.Command is EditClearDataCommand)
            {
                return this.OnEditClearDataCommand(cc);
            }
            else if (cc.Command is App.FeedbackServer.FileSetAdminPasswordCommand)
            {
                return this.OnFileSetAdminPasswordCommand(cc);
            }
            
            return base.OnCommand(cc);
        }

        protected bool OnFileInstallFeedbackServerCommand(CommandContext cc)
        {
            // Install is enabled when there is no configuration, or when the configured database
            // name is non-empty and does not begin with DatabaseCreator.DatabaseNamePrefix. For
            // example, an empty name or a name carrying that prefix disables it.
            if (cc.InUpdate)
            {
                cc.Enabled = (this.mConfiguration == null) || (
                    !string.IsNullOrEmpty(this.mConfiguration.DatabaseName) &&
                    !this.mConfiguration.DatabaseName.StartsWith(DatabaseCreator.DatabaseNamePrefix)
                );
                return true;
            }

            // The prerequisite check runs first. Cancelling it marks the command aborted before
            // the wizard opens.
            if (CheckInstalledComponentsDialog.Run() == DialogResult.Cancel)
            {
                cc.Aborted = true;
                return true;
            }

            using (FeedbackServerSetupWizardDialog frmInstall = new FeedbackServerSetupWizardDialog())
            {
                // The current configuration is handed to the wizard as the old one only when its
                // database name lacks the DatabaseCreator prefix.
                if (this.mConfiguration != null && !this.mConfiguration.DatabaseName.StartsWith(DatabaseCreator.DatabaseNamePrefix))
                {
                    frmInstall.OldFeedbackServerWebSiteConfiguration = this.mConfiguration;
                }

                frmInstall.SqlServerOld = SqlServerOld;
                frmInstall.DatabaseNameOld = DatabaseNameOld;
                frmInstall.SqlUsernameOld = SqlUsernameOld;
                frmInstall.SqlPasswordOld = SqlPasswordOld;
               
                // If the wizard is cancelled or produces no configuration, the installation help
                // topic opens instead, mConfiguration is left unchanged and no editor is opened.
                if (frmInstall.Run(this) == DialogResult.Cancel || frmInstall.FeedbackServerWebSiteConfiguration == null)
                {
                    Url url = new Url("resources:FeedbackServer.mchelpf/Content/Pulse/Getting_Set_Up/Installing_TorbeTra_Pulse_Server.htm");
                    url.OpenAs = "helptopic";
                    this.RootEditor.OpenContainedEditor(url);
                    return true;
                }

                // The wizard's configuration replaces the current one and is completed before
                // saving: the license key, a new random GUID as the secret key, the mode flag when
                // that mode is on, and the log path taken from the product data path.
                mConfiguration = frmInstall.FeedbackServerWebSiteConfiguration;
                if ( mConfiguration != null )
                {
                    this.mConfiguration.FeedbackServerKey = TELTATRO.AppKit.Application.Shared.LicenseController.EnteredKey;
                    this.mConfiguration.SecretKey = Guid.NewGuid().ToString();

                    // set the system mode flag if running inside the framework
                    if (TELTATRO.CoreKit.GlobalVariables.IsTorbeTraMode)
                    {
                        mConfiguration.IsTorbeTraMode = TELTATRO.CoreKit.GlobalVariables.IsTorbeTraMode;
                    }

                    this.mConfiguration.AppLog = ProductConfiguration.DataPath.ToFileSystemPath();
                    this.mConfiguration.Save();

                    // Permissions are set only after Save. A failure there is reported inside
                    // SetFilePermissions and does not stop the editor opening below.
                    SetFilePermissions();
                }
            }

            FeedbackServerEditor editor = new FeedbackServerEditor();
            Url url2 = new Url();
            url2.Tag = editor;
            this.OpenContainedEditor(url2);
            return true;
        }

        /// <summary>
        /// Gives the built-in Network Service account data, attribute and permission-read rights on
        /// the license and trial data files, with no inheritance or propagation. Two FileSecurity
        /// objects carry the same single allow rule, one for each file. Any exception is shown to
        /// the user with its message rather than thrown.
        /// </summary>
        void SetFilePermissions()
        {
            try
            {
                SecurityIdentifier networkServiceSSID = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                FileSecurity licenseFileSecurity = new FileSecurity();
                FileSecurity trialFileSecurity = new FileSecurity();

                FileSystemAccessRule rule = new FileSystemAccessRule(networkServiceSSID, FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                licenseFileSecurity.AddAccessRule(rule);
                trialFileSecurity.AddAccessRule(rule);

                File.SetAccessControl(ProductConfiguration.LicenseDataFilePath.ToFileSystemPath(), licenseFileSecurity);
                File.SetAccessControl(ProductConfiguration.TrialDataFilePath.ToFileSystemPath(), trialFileSecurity);
            }
            catch (Exception ex)
            {
                string message = String.Format("{0}: {1}", "Error setting file permissions", ex.Message);
                this.UA.ReportException(message);
            }
        }

        /// <summary>
        /// Uninstall is enabled only when a configuration exists. It first asks for confirmation,
        /// then requires dirty contained editors to be saved. Declining either marks the command
        /// aborted and changes nothing.
        /// </summary>
        protected bool OnFileUninstallFeedbackServerCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                cc.Enabled = (this.mConfiguration != null);
                return true;
            }

            if (!this.UA.ConfirmYesNo(String.Format("After uninstalling the Pulse Server information will no longer be collected from any of the Pulse communities on this server. The Pulse databases will not be deleted from your SQL Server and may be used to import data into a future installation of TorbeTra Pulse.{0}{0}Are you sure you want to proceed?", Environment.NewLine)))
            {
                cc.Aborted = true;
                return true;
            }

            if (!this.SaveDirtyContainedEditors())
            {
                cc.Aborted = true;
                return true;
            }

            Exception uninstallError = null;
            using (ThreadProgressDialog dlg = new ThreadProgressDialog())
            {
                dlg.InitLocalizedStrings();
                dlg.Text = "Uninstalling TorbeTra Pulse";
                // The background job uninstalls the DatabaseCreator database first, then the
                // database named by PulseDatabaseName. Any exception is stored in uninstallError
                // rather than thrown, so it is reported on the editor after the progress dialog
                // closes. If the first Uninstall throws, the second is skipped.
                dlg.BackgroundJob += (a, b) =>
                {
                    try
                    {
                        DatabaseCreator dbc = new DatabaseCreator
                        {
                            ServerName = this.Configuration.SQLServer,
                            DatabaseName = this.Configuration.DatabaseName,
                            Username = this.Configuration.SQLUsername,
                            Password = this.Configuration.SQLPassword
                        };
                        dbc.Uninstall();

                        PulseDatabaseCreator dbcp = new PulseDatabaseCreator
                        {
                            DatabaseName = this.Configuration.PulseDatabaseName,
                            ServerName = this.Configuration.SQLServer,
                            SqlUsername = this.mConfiguration.SQLUsername,
                            SqlPassword = this.mConfiguration.SQLPassword
                        };
                        dbcp.Uninstall(true);
                    }
                    catch (Exception ex)
                    {
                        uninstallError = ex;
                    }
                };
               
                dlg.Run(this);
            }

            // On failure the configuration and the open editors are kept, so uninstall stays
            // enabled for another attempt.
            if (uninstallError != null)
            {
                UA.ReportException(String.Format("{0}: {1}", "Unable to uninstall TorbeTra Pulse", uninstallError.Message));
                return true;
            }

            // Clearing the configuration disables uninstall, import and set password and enables
            // install again. All contained editors are then closed.
            this.Configuration = null;
            this.CloseAllContainedEditors(null);
            return true;
        }

        /// <summary>
        /// Replaces the current data with data from a database the user selects. After the source
        /// is chosen and two confirmations pass, the application pool is stopped and the existing
        /// data is cleared. The main database is then imported and, only if that succeeds, the
        /// second database is imported from it. The pool is restarted in the finally block whatever
        /// happens.
        /// </summary>
        protected bool OnFileImportDataCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                cc.Enabled = (this.mConfiguration != null);
                return true;
            }

            using (SelectServerDatabaseDialog ssdd = new SelectServerDatabaseDialog())
            {
                ssdd.HelpSystemCSHID = "Importing_Data";
                ssdd.NoteText = "Please select a SQL Server and a database below from which to import existing Feedback data.";
                // The "*" in this pattern lets the dialog offer every database whose name starts
                // with that text.
                ssdd.DatabaseFilter = "TorbeTraFeedbackServer*";
                if (ssdd.Run(this) != DialogResult.OK)
                {
                    cc.Aborted = true;
                    return true;
                }

                string msg = String.Format("ALL EXISTING INFORMATION IN THE DATABASE WILL BE PERMANENTLY CLEARED BEFORE IMPORTING!{0}{0}If you choose to proceed, all Pulse data will be permanently lost.{0}{0}The Pulse Server will also be taken offline temporarily to ensure there are no data conflicts during the import.{0}{0}Are you sure you want to proceed?", Environment.NewLine);

                if (!UA.ConfirmYesNo(msg))
                {
                    cc.Aborted = true;
                    return true;
                }

                // A second Yes is needed before anything is stopped or cleared. No at either
                // prompt aborts the command.
                if (!UA.ConfirmYesNo("Click 'Yes' to permanently clear the existing data or click 'No' to cancel."))
                {
                    cc.Aborted = true;
                    return true;
                }

                bool ok = false;

                // Names the pools to stop and later restart. The same list goes to both calls, so
                // the restart matches the stop.
                StringList stoppedPools = new StringList();
                stoppedPools.Add("PulseAppPool");

                try
                {

                    // If the pool cannot be stopped, the error is reported and the method returns
                    // before any data is touched. The finally block still runs and tries to
                    // restart the pool, and because ok is false it shows no success message.
                    try
                    {
                        IisHelpers.StopAppPoolsWithUI(stoppedPools);
                    }
                    catch (Exception ex)
                    {
                        UA.ReportException(String.Format("{0}: {1}", "Unable to stop application pool", ex.Message));
                        return true;
                    }

                    // clear out current db
                    string productConfigPath = TELTATRO.CoreKit.Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
                    // Clearing uses the site path read from the registry, not the configuration
                    // object, and runs before either import. If it throws, both imports are
                    // skipped, ok stays false, and the exception propagates after the finally
                    // block restarts the pool.
                    LiveHelpServerController c = new LiveHelpServerController(productConfigPath, Configuration.SQLServer, Configuration.DatabaseName, Configuration.SQLUsername, Configuration.SQLPassword, null);
                    c.ClearAllData();

                    // IMPORT CONTINUOUS
                    DatabaseCreator dbc = new DatabaseCreator();
                    dbc.ExecContext = this.ExecContext;
                    dbc.ServerName = this.Configuration.SQLServer;
                    dbc.DatabaseName = this.Configuration.DatabaseName;
                    dbc.Username = this.Configuration.SQLUsername;
                    dbc.Password = this.Configuration.SQLPassword;
                    // Copies from the server, database and credentials chosen in the dialog into
                    // the configured database. The result gates the second import.
                    ok = dbc.ImportData(ssdd.ServerName, ssdd.Database, ssdd.Username, ssdd.Password);


                    // IMPORT SESSION
                    if (ok)
                    {
                        PulseDatabaseCreator dbcp = new PulseDatabaseCreator();
                        dbcp.ExecContext = this.ExecContext;
                        dbcp.DatabaseName = this.Configuration.PulseDatabaseName;
                        dbcp.ServerName = this.Configuration.SQLServer;
                        dbcp.SqlUsername = this.mConfiguration.SQLUsername;
                        dbcp.SqlPassword = this.mConfiguration.SQLPassword;
                        // The second import takes the finished DatabaseCreator as its source, and
                        // its result becomes the final ok.
                        ok = dbcp.ImportData(dbc);
                    }
                }
                finally
                {
                    try
                    {
                        IisHelpers.StartAppPoolsWithUI(stoppedPools);
                    }
                    catch (Exception ex)
                    {
                        UA.ReportException(String.Format("{0}: {1}", "Unable to start the PulseAppPool", ex.Message));
                    }

                    // Success is confirmed only when both imports returned true.
                    if (ok)
                    {
                        UA.ConfirmOK("The database was imported successfully.");
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Clear data is always disabled in the menu. When executed it does nothing and reports the
        /// command as handled.
        /// </summary>
        bool OnEditClearDataCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                cc.Enabled = false;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Enabled only when a configuration exists. The dialog's new password is passed through
        /// PasswordUtility.OneWayEncrypt before UpdateLoginPassword stores it for the admin login
        /// in the configured databases. Cancelling the dialog changes nothing, and database errors
        /// are reported rather than thrown.
        /// </summary>
        bool OnFileSetAdminPasswordCommand(CommandContext cc)
        {
            if (cc.InUpdate)
            {
                cc.Enabled = this.mConfiguration != null;
                return true;
            }

            string newPassword = null;

            using (SetPulseAdminPasswordDialog dialog = new SetPulseAdminPasswordDialog())
            {
                if (dialog.Run(this) != System.Windows.Forms.DialogResult.OK)
                {
                    return true;
                }

                newPassword = dialog.Password;
            }
            try
            {
                PulseDatabaseController pulseDb = new PulseDatabaseController(this.mConfiguration.SQLServer, this.mConfiguration.DatabaseName, this.mConfiguration.PulseDatabaseName, this.mConfiguration.SQLUsername, this.mConfiguration.SQLPassword);
                pulseDb.UpdateLoginPassword("PulseAdmin", PasswordUtility.OneWayEncrypt(newPassword));

                this.UA.ConfirmOK("PulseAdmin password updated.");
            }
            catch (Exception ex)
            {
                this.UA.ReportException("Unable to update PulseAdmin password: " + ex.Message);
            }

            return true;
        }


        /// <summary>
        /// The main menu holds only File, Edit and Help. File contains set admin password, save, a
        /// separator and exit.
        /// </summary>
        protected override void BuildMainMenu(System.Windows.Forms.MenuStrip menu)
        {
            this.BuildFileMenu(menu);
            this.BuildEditMenu(menu);
            this.BuildHelpMenu(menu);
        }
        protected override void BuildFileMenuItems(System.Windows.Forms.ToolStripMenuItem menu)
        {
            new App.FeedbackServer.FileSetAdminPasswordCommand().AddTo(this, menu);
            new FileSaveCommand().AddTo(this, menu);

            Command.AddSeparatorTo(menu);

            new FileExitCommand().AddTo(this, menu);
        }

    }

  
}
