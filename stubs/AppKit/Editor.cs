// Stand-in for the maker's application framework TELTATRO.AppKit (outside code that cannot be had): the editors
// (Windows Forms). The root MdiEditor holds the main menu, the tool strip, a status strip with the licence state and
// its contained editors; a PropertiesEditor shows property pages and saves them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
    /// <summary>An editor window: its commands (menu and tool-strip items) are routed through OnCommand.</summary>
    public class Editor : Form
    {
        private static Form smSplash;
        private readonly List<ToolStripItem> mCommandItems = new List<ToolStripItem>();
        private readonly UserAlert mUA;

        public Editor()
        {
            mUA = new UserAlert(this);
            HasFileBackend = true;
            CanUseToolStrips = true;
            CanClose = true;
        }

        public virtual string RegistryRoot { get { return GetType().Name; } }

        public bool SupportsFind { get; set; }

        public bool HasFileBackend { get; set; }

        public bool CanUseToolStrips { get; set; }

        public bool CanClose { get; set; }

        public UserAlert UA { get { return mUA; } }

        /// <summary>The root editor that holds this editor (itself for the root).</summary>
        public MdiEditor RootEditor { get; internal set; }

        /// <summary>The URL this editor was opened from.</summary>
        internal IUrl Url { get; set; }

        internal List<ToolStripItem> CommandItems { get { return mCommandItems; } }

        internal static void ShowSplashWindow(string imageFile)
        {
            string path = imageFile == null ? null : new Url(imageFile).ToFileSystemPath();
            if (path == null || !File.Exists(path))
            {
                return;
            }
            Image image = Image.FromFile(path);
            smSplash = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false };
            smSplash.BackgroundImage = image;
            smSplash.ClientSize = image.Size;
            smSplash.Show();
            smSplash.Update();
        }

        public static void CloseSplashWindow()
        {
            if (smSplash != null)
            {
                smSplash.Close();
                smSplash = null;
            }
        }

        /// <summary>Sets the capabilities, then builds the tool strips.</summary>
        public virtual void Init()
        {
            PostInitCapabilities();
            if (CanUseToolStrips)
            {
                BuildToolStrips1();
            }
        }

        /// <summary>Handles a command: sets cc.Enabled when cc.InUpdate, else runs it; true if handled.</summary>
        public virtual bool OnCommand(CommandContext cc) { return false; }

        protected virtual void PostInitCapabilities() { }

        protected virtual void BuildToolStrips1()
        {
            ToolStrip strip = new ToolStrip();
            BuildStandardToolStripItems(strip);
            Controls.Add(strip);
        }

        protected virtual void BuildStandardToolStripItems(ToolStrip strip) { new FileSaveCommand().AddTo(this, strip); }

        /// <summary>Refreshes this editor's own state; called when idle.</summary>
        protected virtual void UpdateLocalUI() { }

        /// <summary>Called when idle: enables the command items and refreshes the editor.</summary>
        internal virtual void UpdateIdle()
        {
            foreach (ToolStripItem item in mCommandItems)
            {
                try
                {
                    item.Enabled = CommandRouter.IsEnabled(this, (Command)item.Tag);
                }
                catch (Exception)
                {
                    item.Enabled = false;
                }
            }
            UpdateLocalUI();
        }

        internal virtual void Open() { }

        internal virtual void Reopen(IUrl url) { }

        internal virtual bool SaveIfDirty() { return true; }
    }

    /// <summary>The root editor: main menu, tool strip, status strip and the contained editors (one shown at a time).</summary>
    public class MdiEditor : Editor
    {
        private readonly MenuStrip mMenu = new MenuStrip();
        private readonly Panel mDocuments = new Panel { Dock = DockStyle.Fill };
        private readonly StatusStrip mStatus = new StatusStrip();
        private readonly List<Editor> mContained = new List<Editor>();
        private readonly Timer mIdleTimer = new Timer { Interval = 1000 };
        private readonly ExecContext mExecContext = new ExecContext();

        public bool ReadOnly { get; set; }

        public bool AutoReloadDocuments { get; set; }

        /// <summary>Hide the document tabs when one document is open (this stand-in shows one document at a time).</summary>
        public bool AutoHideMainTabs { get; set; }

        public string HelpSystemCSHID { get; set; }

        /// <summary>Keep the pane layout on close (this stand-in has no panes to keep).</summary>
        public bool AutoSavePaneLayout { get; set; }

        public ExecContext ExecContext { get { return mExecContext; } }

        /// <summary>Creates the root editor T as the application's primary editor and builds its menus and tool strips.</summary>
        public static T Launch<T>(Application application) where T : MdiEditor, new()
        {
            T editor = new T();
            application.PrimaryEditor = editor;
            editor.Init();
            return editor;
        }

        /// <summary>Uses the help system at url for help topics; false if it is not installed.</summary>
        public bool TryLoadHelpSystem(IUrl url)
        {
            return url.DoesFileExist();
        }

        public override void Init()
        {
            RootEditor = this;
            Text = ComputeTitle();
            if (Application.Shared != null && Application.Shared.Icon != null)
            {
                Icon = Application.Shared.Icon;
            }
            Controls.Add(mDocuments);
            base.Init();
            mStatus.Items.Add(new ToolStripStatusLabel(Application.Shared == null ? string.Empty : Application.Shared.LicenseStatus));
            Controls.Add(mStatus);
            BuildMainMenu(mMenu);
            MainMenuStrip = mMenu;
            Controls.Add(mMenu);
            mIdleTimer.Tick += delegate { UpdateIdle(); };
            mIdleTimer.Start();
        }

        public virtual void OnApplicationRegistrationChanged()
        {
            Text = ComputeTitle();
            mStatus.Items[0].Text = Application.Shared.LicenseStatus;
        }

        public virtual string ComputeTitle() { return GlobalVariables.ProgramTitle; }

        /// <summary>Starts the editor once its window is shown.</summary>
        public virtual void Run() { CompleteLaunch(); }

        /// <summary>What Run does: closes the splash and calls OnAfterRootEditorLaunched.</summary>
        public void CompleteLaunch()
        {
            CloseSplashWindow();
            OnAfterRootEditorLaunched();
        }

        protected virtual void OnAfterRootEditorLaunched() { }

        /// <summary>Opens the editor held by url.Tag in this window, or the help topic url (url.OpenAs "helptopic").</summary>
        public void OpenContainedEditor(IUrl url)
        {
            Url carrier = url as Url;
            if (carrier != null && carrier.OpenAs == "helptopic")
            {
                if (url.DoesFileExist())
                {
                    Process.Start(url.ToFileSystemPath());
                }
                else
                {
                    UA.ReportException(string.Format("The help topic {0} is not installed.", url));
                }
                return;
            }

            Editor editor = carrier == null ? null : carrier.Tag as Editor;
            if (editor == null)
            {
                UA.ReportException(string.Format("No editor can open {0}.", url));
                return;
            }
            if (mContained.Contains(editor))
            {
                editor.BringToFront();
                editor.Reopen(url);
                return;
            }

            editor.RootEditor = this;
            editor.Url = url;
            editor.TopLevel = false;
            editor.FormBorderStyle = FormBorderStyle.None;
            editor.Dock = DockStyle.Fill;
            mContained.Add(editor);
            mDocuments.Controls.Add(editor);
            editor.Init();
            editor.Show();
            editor.BringToFront();
            editor.Open();
        }

        /// <summary>Offers to save each changed contained editor; false if a save failed.</summary>
        public bool SaveDirtyContainedEditors()
        {
            foreach (Editor editor in mContained)
            {
                if (!editor.SaveIfDirty())
                {
                    return false;
                }
            }
            return true;
        }

        public bool CloseAllContainedEditors(Editor except)
        {
            foreach (Editor editor in mContained.ToArray())
            {
                if (editor != except)
                {
                    mContained.Remove(editor);
                    mDocuments.Controls.Remove(editor);
                    editor.Close();
                }
            }
            return true;
        }

        /// <summary>Exit closes the window; every other command goes to the shown contained editor.</summary>
        public override bool OnCommand(CommandContext cc)
        {
            if (cc.Command is FileExitCommand)
            {
                if (!cc.InUpdate)
                {
                    Close();
                }
                return true;
            }
            Editor active = mContained.Count == 0 ? null : mContained[mContained.Count - 1];
            return (active != null && active.OnCommand(cc)) || base.OnCommand(cc);
        }

        protected virtual void BuildMainMenu(MenuStrip menu)
        {
            BuildFileMenu(menu);
            BuildEditMenu(menu);
            BuildHelpMenu(menu);
        }

        protected void BuildFileMenu(MenuStrip menu)
        {
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            BuildFileMenuItems(file);
            menu.Items.Add(file);
        }

        /// <summary>The Edit menu holds the editing commands of the contained editors; this program has none, so it is left out.</summary>
        protected void BuildEditMenu(MenuStrip menu) { }

        protected void BuildHelpMenu(MenuStrip menu)
        {
            ToolStripMenuItem help = new ToolStripMenuItem("&Help");
            help.DropDownItems.Add("&About " + GlobalVariables.ProgramTitle, null, delegate { ShowAbout(); });
            menu.Items.Add(help);
        }

        protected virtual void BuildFileMenuItems(ToolStripMenuItem menu)
        {
            new FileSaveCommand().AddTo(this, menu);
            Command.AddSeparatorTo(menu);
            new FileExitCommand().AddTo(this, menu);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!e.Cancel && !SaveDirtyContainedEditors())
            {
                e.Cancel = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mIdleTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        internal override void UpdateIdle()
        {
            base.UpdateIdle();
            foreach (Editor editor in mContained)
            {
                editor.UpdateIdle();
            }
        }

        private void ShowAbout()
        {
            using (Form about = new Form { Text = "About", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent })
            {
                string image = Application.Shared.AboutImageFile == null ? null : new Url(Application.Shared.AboutImageFile).ToFileSystemPath();
                if (image != null && File.Exists(image))
                {
                    about.Controls.Add(new PictureBox { Image = Image.FromFile(image), Dock = DockStyle.Top, SizeMode = PictureBoxSizeMode.AutoSize });
                }
                about.Controls.Add(new Label { Text = GlobalVariables.ProgramTitle + " " + GlobalVariables.ProgramVersion + Environment.NewLine + Application.Shared.LicenseStatus, Dock = DockStyle.Bottom, Height = 40 });
                about.ShowDialog(this);
            }
        }
    }

    /// <summary>An editor of property pages (its PropertiesDialog) over the properties it serves by PropertyPath.</summary>
    public class PropertiesEditor : Editor
    {
        private readonly PropertiesDialog mPropertiesDialog;

        public PropertiesEditor() { mPropertiesDialog = new PropertiesDialog(this); }

        public PropertiesDialog PropertiesDialog { get { return mPropertiesDialog; } }

        /// <summary>The name (as given to AddPage) of the page shown first.</summary>
        public string StartupPage { get; set; }

        public virtual string TypeLabel { get { return Text; } }

        public virtual string ClosePromptTitle { get { return TypeLabel; } }

        /// <summary>Whether a page changed a property since the last save.</summary>
        internal bool IsDirty { get; set; }

        public virtual object GetDefaultValue(PropertyPath path, object defValue) { return defValue; }

        public virtual void SetProperty(PropertyPath path, object value) { }

        public virtual object TryGetProperty(PropertyPath path, object defValue) { return defValue; }

        /// <summary>Adds the pages to PropertiesDialog.</summary>
        protected virtual void LoadPropertyPages() { }

        protected virtual void OnOpened() { }

        protected virtual void OnReopened(IUrl url) { }

        protected virtual bool NeedsSaveAs() { return Url == null; }

        public virtual bool SaveTo(IUrl url) { return true; }

        protected virtual void OnSaved() { }

        /// <summary>Takes the pages' input, then saves through SaveTo (after asking where, if NeedsSaveAs) and OnSaved.</summary>
        public bool Save()
        {
            if (!mPropertiesDialog.TakeInput())
            {
                return false;
            }
            IUrl url = Url;
            if (NeedsSaveAs())
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }
                    url = new Url(dialog.FileName);
                }
            }
            if (!SaveTo(url))
            {
                return false;
            }
            IsDirty = false;
            OnSaved();
            return true;
        }

        public override bool OnCommand(CommandContext cc)
        {
            if (cc.Command is FileSaveCommand)
            {
                if (!cc.InUpdate && !Save())
                {
                    cc.Aborted = true;
                }
                return true;
            }
            return base.OnCommand(cc);
        }

        internal override void Open()
        {
            Text = TypeLabel;
            LoadPropertyPages();
            mPropertiesDialog.TopLevel = false;
            mPropertiesDialog.FormBorderStyle = FormBorderStyle.None;
            mPropertiesDialog.Dock = DockStyle.Fill;
            Controls.Add(mPropertiesDialog);
            mPropertiesDialog.Show();
            mPropertiesDialog.OpenPages(StartupPage);
            OnOpened();
        }

        internal override void Reopen(IUrl url) { OnReopened(url); }

        internal override bool SaveIfDirty()
        {
            return !IsDirty || !UA.ConfirmYesNo(string.Format("{0}: save your changes?", ClosePromptTitle)) || Save();
        }

        internal override void UpdateIdle()
        {
            base.UpdateIdle();
            mPropertiesDialog.EditorIdle();
        }
    }
}
