// Stand-in for the maker's application framework TELTATRO.AppKit (outside code that cannot be had): dialogs and
// property pages (Windows Forms). A Dialog calls its On... hooks from its controls' events, and binds every control
// named sync_attribute_<Name> to the caller editor's property ["attribute", <Name>] (GetDefaultValue, TryGetProperty,
// SetProperty), loaded after OnDialogInit and written back by OnAcceptInput.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
    public class Dialog : Form
    {
        private const string SyncPrefix = "sync_attribute_";
        private readonly UserAlert mUA;
        private readonly Dictionary<Control, PropertyPath> mBound = new Dictionary<Control, PropertyPath>();
        private readonly Dictionary<Control, string> mLoaded = new Dictionary<Control, string>();
        private PropertyBag mBag;
        private bool mInitialized;
        private bool mLoading;

        public Dialog() { mUA = new UserAlert(this); }

        public UserAlert UA { get { return mUA; } }

        /// <summary>Whether the dialog is only shown for design or preview, without live data.</summary>
        public bool PreviewMode { get; set; }

        internal Editor CallerEditor { get; set; }

        internal PropertyBag Bag
        {
            get { return mBag ?? (mBag = new PropertyBag()); }
            set { mBag = value; }
        }

        internal bool Initialized { get { return mInitialized; } }

        /// <summary>The editor that opened this dialog.</summary>
        public Editor FindCallerEditor() { return CallerEditor; }

        /// <summary>Shows the dialog modally over owner (an editor or a dialog) and gives its result.</summary>
        public DialogResult Run(IWin32Window owner)
        {
            if (CallerEditor == null)
            {
                Dialog ownerDialog = owner as Dialog;
                CallerEditor = owner as Editor ?? (ownerDialog == null ? null : ownerDialog.CallerEditor);
            }
            Control control = owner as Control;
            StartPosition = FormStartPosition.CenterParent;
            return ShowDialog(control == null ? owner : control.TopLevelControl);
        }

        protected virtual void OnDialogInit(EventArgs e) { }

        protected virtual void OnDialogVisible(EventArgs e) { }

        /// <summary>Writes the changed bound controls to the caller editor's properties.</summary>
        protected virtual void OnAcceptInput(EventArgs e)
        {
            foreach (Control c in mBound.Keys)
            {
                if (Convert.ToString(GetControl(c)) != mLoaded[c])
                {
                    RunOperation(c);
                }
            }
        }

        protected virtual void OnValidateInput(CancelEventArgs e) { }

        protected virtual void OnUpdateUI(Control c) { }

        /// <summary>A button or check box was clicked; true if handled.</summary>
        protected virtual bool OnControlClicked(Control c) { return false; }

        protected virtual void OnTextEditingEnded(Control c) { }

        protected virtual void OnTextChanged(Control c) { }

        protected virtual void OnSelectedIndexChanged(Control c) { }

        /// <summary>Called when the owning editor is idle.</summary>
        public virtual void OnEditorIdle(EventArgs e) { OnUpdateUI(null); }

        /// <summary>Adds an item with a value and a text to a combo box or list box.</summary>
        protected void AddList(Control list, object value, string text)
        {
            ComboBox combo = list as ComboBox;
            if (combo != null)
            {
                combo.Items.Add(new ListItem(value, text));
            }
            else
            {
                ((ListBox)list).Items.Add(new ListItem(value, text));
            }
        }

        /// <summary>The value of a control: a list's selected value, a check box's state, else its text.</summary>
        protected object GetControl(Control c)
        {
            object selected = c is ComboBox ? ((ComboBox)c).SelectedItem : c is ListBox ? ((ListBox)c).SelectedItem : null;
            if (selected != null)
            {
                return selected is ListItem ? ((ListItem)selected).Value : selected;
            }
            if (c is CheckBox)
            {
                return ((CheckBox)c).Checked;
            }
            return c is ListBox || (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDownList) ? null : c.Text;
        }

        /// <summary>Sets a control's value: selects the list item whose value matches, checks a check box, else sets the text.</summary>
        protected void SetControl(Control c, object value)
        {
            ComboBox combo = c as ComboBox;
            if (combo != null && combo.Items.Count > 0)
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    ListItem item = combo.Items[i] as ListItem;
                    if (Convert.ToString(item == null ? combo.Items[i] : item.Value) == Convert.ToString(value))
                    {
                        combo.SelectedIndex = i;
                        return;
                    }
                }
            }
            if (c is CheckBox)
            {
                ((CheckBox)c).Checked = value != null && Convert.ToBoolean(value);
                return;
            }
            c.Text = Convert.ToString(value);
        }

        /// <summary>Writes a bound control's value to its property now.</summary>
        protected void RunOperation(Control c)
        {
            PropertyPath path;
            PropertiesEditor editor = CallerEditor as PropertiesEditor;
            if (editor != null && mBound.TryGetValue(c, out path))
            {
                object value = GetControl(c);
                Bag.Set(editor, path, value);
                mLoaded[c] = Convert.ToString(value);
            }
        }

        protected bool ValidateNonEmpty(Control c, string fieldName)
        {
            if (c.Text.Trim().Length > 0)
            {
                return true;
            }
            UA.ReportException(string.Format("Please enter the {0}.", fieldName));
            ShowValidationError(c);
            return false;
        }

        protected void ShowValidationError(Control c)
        {
            c.Focus();
            TextBox text = c as TextBox;
            if (text != null)
            {
                text.SelectAll();
            }
        }

        /// <summary>Once: OnDialogInit, then the bound controls are loaded and the controls' events are wired to the hooks.</summary>
        internal void InitDialog()
        {
            if (mInitialized)
            {
                return;
            }
            mInitialized = true;
            OnDialogInit(EventArgs.Empty);
            FindBound(this);
            LoadBoundControls();
            Wire(this);
            OnUpdateUI(null);
        }

        internal void LoadBoundControls()
        {
            PropertiesEditor editor = CallerEditor as PropertiesEditor;
            if (editor == null)
            {
                return;
            }
            mLoading = true;
            try
            {
                foreach (KeyValuePair<Control, PropertyPath> bound in mBound)
                {
                    SetControl(bound.Key, Bag.Get(editor, bound.Value));
                    mLoaded[bound.Key] = Convert.ToString(GetControl(bound.Key));
                }
            }
            finally
            {
                mLoading = false;
            }
        }

        internal bool ValidateInput()
        {
            CancelEventArgs e = new CancelEventArgs();
            OnValidateInput(e);
            return !e.Cancel;
        }

        internal void AcceptInput() { OnAcceptInput(EventArgs.Empty); }

        internal void DialogVisible() { OnDialogVisible(EventArgs.Empty); }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            InitDialog();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (TopLevel)
            {
                OnDialogVisible(EventArgs.Empty);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!e.Cancel && DialogResult == DialogResult.OK)
            {
                if (ValidateInput())
                {
                    AcceptInput();
                }
                else
                {
                    e.Cancel = true;
                    DialogResult = DialogResult.None;
                }
            }
        }

        private void FindBound(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c.Name.StartsWith(SyncPrefix, StringComparison.Ordinal))
                {
                    mBound[c] = new PropertyPath("attribute", c.Name.Substring(SyncPrefix.Length));
                }
                if (!(c is Dialog))
                {
                    FindBound(c);
                }
            }
        }

        private void Wire(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Dialog)
                {
                    continue;
                }
                if (control is ButtonBase)
                {
                    control.Click += delegate { Hook(control, () => OnControlClicked(control)); };
                }
                if (control is TextBoxBase || control is ComboBox)
                {
                    control.TextChanged += delegate { Hook(control, () => OnTextChanged(control)); };
                    control.Leave += delegate { Hook(control, () => OnTextEditingEnded(control)); };
                }
                if (control is ComboBox)
                {
                    ((ComboBox)control).SelectedIndexChanged += delegate { Hook(control, () => OnSelectedIndexChanged(control)); };
                }
                if (control is ListBox)
                {
                    ((ListBox)control).SelectedIndexChanged += delegate { Hook(control, () => OnSelectedIndexChanged(control)); };
                }
                Wire(control);
            }
        }

        private void Hook(Control c, Action hook)
        {
            if (mLoading)
            {
                return;
            }
            PropertiesEditor editor = CallerEditor as PropertiesEditor;
            if (editor != null && mBound.ContainsKey(c) && Convert.ToString(GetControl(c)) != mLoaded[c])
            {
                editor.IsDirty = true;
            }
            hook();
            OnUpdateUI(c);
        }

        /// <summary>An item of a list: a value shown as a text.</summary>
        private class ListItem
        {
            public ListItem(object value, string text)
            {
                Value = value;
                Text = text;
            }

            public object Value { get; private set; }

            public string Text { get; private set; }

            public override string ToString() { return Text; }
        }
    }

    /// <summary>The property values the pages of a PropertiesDialog have read from, or written to, their editor.</summary>
    public class PropertyBag
    {
        private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();

        /// <summary>Forgets the values, so that they are read from the editor again.</summary>
        public void Clear() { mValues.Clear(); }

        internal object Get(PropertiesEditor editor, PropertyPath path)
        {
            object value;
            if (!mValues.TryGetValue(path.ToString(), out value))
            {
                value = editor.TryGetProperty(path, editor.GetDefaultValue(path, null));
                mValues[path.ToString()] = value;
            }
            return value;
        }

        internal void Set(PropertiesEditor editor, PropertyPath path, object value)
        {
            mValues[path.ToString()] = value;
            editor.SetProperty(path, value);
        }
    }

    /// <summary>The property pages of a PropertiesEditor, one tab each.</summary>
    public class PropertiesDialog : Dialog
    {
        private readonly TabControl mTabs = new TabControl { Dock = DockStyle.Fill };
        private readonly List<Dialog> mPages = new List<Dialog>();

        internal PropertiesDialog(PropertiesEditor editor)
        {
            CallerEditor = editor;
            Controls.Add(mTabs);
            mTabs.SelectedIndexChanged += delegate
            {
                if (mTabs.SelectedIndex >= 0 && mPages[mTabs.SelectedIndex].Initialized)
                {
                    mPages[mTabs.SelectedIndex].DialogVisible();
                }
            };
        }

        public PropertyBag PropertyBag { get { return Bag; } }

        public void AddPage(Dialog page, string name)
        {
            page.CallerEditor = CallerEditor;
            page.Bag = Bag;
            page.TopLevel = false;
            page.FormBorderStyle = FormBorderStyle.None;
            page.Dock = DockStyle.Fill;
            TabPage tab = new TabPage(name) { Name = name };
            tab.Controls.Add(page);
            page.Visible = true;
            mPages.Add(page);
            mTabs.TabPages.Add(tab);
        }

        /// <summary>Loads every page's bound controls again from the bag (which reads what it lacks from the editor).</summary>
        public void ReloadFromPropertyBag(PropertyBag bag)
        {
            foreach (Dialog page in mPages)
            {
                page.Bag = bag;
                page.LoadBoundControls();
            }
        }

        internal void OpenPages(string startupPage)
        {
            foreach (Dialog page in mPages)
            {
                page.InitDialog();
            }
            int index = startupPage == null ? -1 : mTabs.TabPages.IndexOfKey(startupPage);
            mTabs.SelectedIndex = Math.Max(index, 0);
            mPages[mTabs.SelectedIndex].DialogVisible();
        }

        /// <summary>Validates every page (showing the first that refuses), then accepts their input.</summary>
        internal bool TakeInput()
        {
            for (int i = 0; i < mPages.Count; i++)
            {
                if (!mPages[i].ValidateInput())
                {
                    mTabs.SelectedIndex = i;
                    return false;
                }
            }
            foreach (Dialog page in mPages)
            {
                page.AcceptInput();
            }
            return true;
        }

        internal void EditorIdle()
        {
            foreach (Dialog page in mPages)
            {
                if (page.Initialized)
                {
                    page.OnEditorIdle(EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>Runs BackgroundJob on a worker thread while it shows; closes itself with OK when the job is done.</summary>
    public class ThreadProgressDialog : Dialog
    {
        private readonly Label mLabel = new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter };
        private readonly ProgressBar mProgress = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee };
        private Exception mError;

        public ThreadProgressDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 60);
            Controls.Add(mProgress);
            Controls.Add(mLabel);
            InitLocalizedStrings();
        }

        public event EventHandler BackgroundJob;

        public void InitLocalizedStrings()
        {
            Text = "Please wait";
            mLabel.Text = "Working...";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Thread worker = new Thread(delegate()
            {
                try
                {
                    if (BackgroundJob != null)
                    {
                        BackgroundJob(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    mError = ex;
                }
                BeginInvoke(new MethodInvoker(Finish));
            });
            worker.IsBackground = true;
            worker.Start();
        }

        private void Finish()
        {
            if (mError != null)
            {
                UA.ReportException(mError.Message);
            }
            DialogResult = mError == null ? DialogResult.OK : DialogResult.Abort;
        }
    }

    /// <summary>A web browser with a border colour (kept only: this stand-in draws no border).</summary>
    public class CustomWebBrowser : WebBrowser
    {
        public Color BorderColor { get; set; }
    }
}
