/*
 * Lists Pulse users, optionally filtered by group, in a read-only grid. On initialisation it first
 * creates the shared database controller if none exists, using the site configuration named in the
 * shared registry. It then fills the group list with an All entry followed by the groups sorted by
 * name, and selects the first entry. Every group selection reloads the grid from a background job
 * behind a progress dialog and updates the count label.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;

namespace App.FeedbackServerApp
{
	/// <summary>
	/// Summary description for UsersDialogPage.
	/// </summary>
	public class UsersDialogPage : Dialog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.ComboBox mGroupsList;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.DataGridView mUsersList;
    private System.Windows.Forms.DataGridViewTextBoxColumn mUserFirstName;
    private System.Windows.Forms.DataGridViewTextBoxColumn mUserLastName;
    private System.Windows.Forms.DataGridViewTextBoxColumn mUserEmailAddress;
    /// <summary>
    /// Its Fill sizing lets this empty column take the leftover width, so the three data columns
    /// keep their own widths.
    /// </summary>
    private DataGridViewTextBoxColumn mFiller;
    private Label mUsersCount;

		public UsersDialogPage()
		{
			//
			// Required for Windows Form Designer support.
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
        {
          components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

    #region Web Designer generated code
    /// <summary>
    /// This method is required for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.label1 = new System.Windows.Forms.Label();
      this.mGroupsList = new System.Windows.Forms.ComboBox();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.mUsersList = new System.Windows.Forms.DataGridView();
      this.mUserFirstName = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.mUserLastName = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.mUserEmailAddress = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.mFiller = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.mUsersCount = new System.Windows.Forms.Label();
      this.groupBox1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mUsersList)).BeginInit();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 12);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(41, 13);
      this.label1.TabIndex = 0;
      this.label1.Text = "Groups";
      // 
      // mGroupsList
      // 
      this.mGroupsList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.mGroupsList.FormattingEnabled = true;
      this.mGroupsList.Location = new System.Drawing.Point(12, 34);
      this.mGroupsList.Name = "mGroupsList";
      this.mGroupsList.Size = new System.Drawing.Size(220, 21);
      this.mGroupsList.TabIndex = 1;
      // 
      // groupBox1
      // 
      this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.groupBox1.Controls.Add(this.mUsersList);
      this.groupBox1.Location = new System.Drawing.Point(12, 103);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(551, 211);
      this.groupBox1.TabIndex = 3;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Users";
      // 
      // mUsersList
      // 
      this.mUsersList.AllowUserToAddRows = false;
      this.mUsersList.AllowUserToDeleteRows = false;
      this.mUsersList.AllowUserToResizeRows = false;
      this.mUsersList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mUsersList.BackgroundColor = System.Drawing.Color.White;
      this.mUsersList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.mUsersList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.mUserFirstName,
            this.mUserLastName,
            this.mUserEmailAddress,
            this.mFiller});
      this.mUsersList.Location = new System.Drawing.Point(11, 19);
      this.mUsersList.Name = "mUsersList";
      this.mUsersList.ReadOnly = true;
      this.mUsersList.RowHeadersVisible = false;
      this.mUsersList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
      this.mUsersList.Size = new System.Drawing.Size(530, 181);
      this.mUsersList.TabIndex = 0;
      // 
      // mUserFirstName
      // 
      this.mUserFirstName.HeaderText = "First Name";
      this.mUserFirstName.Name = "mUserFirstName";
      this.mUserFirstName.ReadOnly = true;
      // 
      // mUserLastName
      // 
      this.mUserLastName.HeaderText = "Last Name";
      this.mUserLastName.Name = "mUserLastName";
      this.mUserLastName.ReadOnly = true;
      // 
      // mUserEmailAddress
      // 
      this.mUserEmailAddress.HeaderText = "Email Address";
      this.mUserEmailAddress.Name = "mUserEmailAddress";
      this.mUserEmailAddress.ReadOnly = true;
      // 
      // mFiller
      // 
      this.mFiller.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
      this.mFiller.HeaderText = " ";
      this.mFiller.Name = "mFiller";
      this.mFiller.ReadOnly = true;
      // 
      // mUsersCount
      // 
      this.mUsersCount.AutoSize = true;
      this.mUsersCount.Location = new System.Drawing.Point(12, 76);
      this.mUsersCount.Name = "mUsersCount";
      this.mUsersCount.Size = new System.Drawing.Size(38, 13);
      this.mUsersCount.TabIndex = 2;
      this.mUsersCount.Text = "Count:";
      // 
      // UsersDialogPage
      // 
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
      this.ClientSize = new System.Drawing.Size(575, 326);
      this.Controls.Add(this.mUsersCount);
      this.Controls.Add(this.groupBox1);
      this.Controls.Add(this.mGroupsList);
      this.Controls.Add(this.label1);
      this.MinimumSize = new System.Drawing.Size(591, 364);
      this.Name = "UsersDialogPage";
      this.Text = "Users";
      this.groupBox1.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mUsersList)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
		#endregion

    /// <summary>
    /// A null groupID comes from the All entry. The worker thread passes its result or exception
    /// back through the two captured locals below.
    /// </summary>
    private void LoadUsers(Guid? groupID)
    {
      List<PulseUser> pulseUsers = null;
      Exception error = null;

      using (ThreadProgressDialog tpd = new ThreadProgressDialog())
      {
        tpd.BackgroundJob += delegate
        {
          try
          {
            pulseUsers = PulseDatabaseController.Shared.GetPulseUsers(groupID);
          }
          catch (Exception ex)
          {
            error = ex;
          }
        };

        // If the progress dialog ends with anything other than OK, the grid keeps its previous
        // rows.
        if (tpd.Run(this) != DialogResult.OK)
          return;
        
        // A fetch failure is reported as "Unable to get Pulse users list: " followed by the
        // message, and the grid is left unchanged.
        if (error != null)
        {
          UA.ReportException(String.Format("{0}: {1}", "Unable to get Pulse users list", error.Message));
          return;
        }
      }
        
      this.mUsersList.Rows.Clear();

      // Rows are built before the grid is touched. The three values fill the first three cells,
      // and the filler cell stays empty.
      List<DataGridViewRow> rows = pulseUsers.ConvertAll<DataGridViewRow>(delegate(PulseUser user) 
      { 
        DataGridViewRow dgvr = new DataGridViewRow(); 
        dgvr.CreateCells(mUsersList);
        dgvr.SetValues(user.FirstName, user.LastName, user.EmailAddress);

        return dgvr;
      });

      this.SuspendLayout();
      this.mUsersList.Rows.Clear();
      this.mUsersList.Rows.AddRange(rows.ToArray());
      // Example: 12 users gives "Count: 12". No blank new row is counted, because
      // AllowUserToAddRows is false.
      mUsersCount.Text = String.Concat("Count: ", mUsersList.Rows.Count);
      this.ResumeLayout();
    }

    protected override void OnDialogInit(EventArgs e)
    {
      base.OnDialogInit(e);

      // In preview mode, all database access is skipped.
      if (PreviewMode)
        return;

      // The controller is built only once, from the configuration of the site named in the
      // registry. Later pages reuse it.
      if (PulseDatabaseController.Shared == null)
      {
        string feedbackServerWebSite = Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
        FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(feedbackServerWebSite, "/");
        PulseDatabaseController.InitShared(configuration.SQLServer, configuration.DatabaseName, configuration.PulseDatabaseName, configuration.SQLUsername, configuration.SQLPassword);
      }

      List<PulseGroup> groups = PulseDatabaseController.Shared.GetPulseGroups();
      groups.Sort(delegate(PulseGroup a, PulseGroup b) { return a.Name.CompareTo(b.Name); });

      // The All entry carries a null value, which reaches LoadUsers as a null groupID.
      AddList(mGroupsList, null, "All");
      foreach (PulseGroup group in groups)
        AddList(mGroupsList, group.ID, group.Name);

      mGroupsList.SelectedIndex = 0;
      // Called directly so the users for the initial All selection are loaded straight away.
      OnSelectedIndexChanged(mGroupsList);
    }

    protected override void OnSelectedIndexChanged(Control c)
    {
      if (mGroupsList == c)
      {
        // The as-cast gives null for the All entry and for any value that is not a Guid.
        Guid? value = GetControl(c) as Guid?;
        LoadUsers(value);
      }
      else
        base.OnSelectedIndexChanged(c);
    }
	}
}
