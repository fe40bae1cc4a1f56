/*
 * Builds a maintenance page for the editor's dialog where the user picks a database backup folder
 * and schedule, and watches and starts two Windows services. On init, the page reads the SQL
 * Server settings from the root editor's configuration. If that server is not local, every control
 * is replaced with a message and the page is disabled. If the server is local and Express, the
 * interval, day and hour lists are filled; if it is another edition, the backup group is removed.
 * Each grid row is tagged with its ServiceInfo. OnEditorIdle polls live service status into those
 * objects, which OnUpdateUI and the Start button then read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

using TELTATRO.AppKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.SqlKit;

using App.FeedbackServerApp;

namespace App.FeedbackServerApp
{
	/// <summary>
	/// MaintenanceDialogPage.
	/// </summary>
	public class MaintenanceDialogPage : Dialog
	{
		/// <summary>
		/// Services listed in the grid, in row order. Each grid row's Tag holds the same
		/// ServiceInfo object, so state written by OnEditorIdle is what AreServicesStopped and the
		/// Start handler read.
		/// </summary>
		List<ServiceInfo> mServicesList;

		private FeedbackServerWebSiteConfiguration Configuration 
		{
			get 
			{
				// Requires the caller's root editor to be a FeedbackServerMdiEditor; the as cast
				// yields null for any other editor type.
				FeedbackServerMdiEditor editor = FindCallerEditor().RootEditor as FeedbackServerMdiEditor;

				return editor.Configuration;
			}
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox sync_attribute_PulseServerBackupLocation;
		private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button mBrowse;
        private System.Windows.Forms.ComboBox sync_attribute_PulseServerBackupInterval;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox sync_attribute_PulseServerBackupIntervalDay;
        private System.Windows.Forms.ComboBox sync_attribute_PulseServerBackupIntervalTime;
		private System.Windows.Forms.GroupBox mServiceStatusGroup;
		private System.Windows.Forms.Button mServicesStart;
		private System.Windows.Forms.DataGridView mServices;
		private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
		private System.Windows.Forms.DataGridViewTextBoxColumn mNameColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn mStatusColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn mFillerColumn;

		/// <summary>
		/// Initializes a new instance of the MaintenanceDialogPage class.
		/// </summary>
		public MaintenanceDialogPage()
		{
			InitializeComponent();

			mServicesList = new List<ServiceInfo>();
			// The order of these Add calls sets the order of the grid rows.
			mServicesList.Add(new ServiceInfo("TorbeTra Pulse Management Service", "TorbeTra Pulse Management Service"));
			mServicesList.Add(new ServiceInfo("RabbitMQ", "RabbitMQ"));
		}

		/// <summary>
		/// OnDialogInit.
		/// </summary>
		/// <param name="e">Contains event data.</param>
	    protected override void OnDialogInit(EventArgs e)
		{
			base.OnDialogInit(e);

			// On a non-local server this returns before InitializeServicesGrid. Because
			// DisplayMessage also sets Enabled to false, OnEditorIdle never polls.
			if (!SqlHelpers.IsLocal(Configuration.SQLServer))
			{
				DisplayMessage("Maintenance settings are only available for Express Editions of SQL Server and only when it is located on the same computer as Feedback Server.");
				return;
			}

			bool error = false;
			bool isExpressEdition = false;

			// If this fails, DisplayMessage clears the page, but execution still reaches
			// InitializeServicesGrid, which fills a grid no longer shown.
			try
			{
                isExpressEdition = SqlHelpers.IsSqlExpress(Configuration.SQLServer, Configuration.SQLUsername, Configuration.SQLPassword);
			}
			catch (Exception ex)
			{
				error = true;
				DisplayMessage(string.Format("There was an error while trying to determine if the SQL Server edition is Express Edition:{0}{1}", Environment.NewLine, ex.Message));
			}

			if (!error)
			{
                if (isExpressEdition)
                {
                    // The value "Daily" added here is the string OnUpdateUI compares against to
                    // decide whether the day list is used.
                    AddList(sync_attribute_PulseServerBackupInterval, "Daily", "Daily");
                    AddList(sync_attribute_PulseServerBackupInterval, "Weekly", "Weekly");

                    AddList(sync_attribute_PulseServerBackupIntervalDay, DayOfWeek.Monday, "Monday");
                    AddList(sync_attribute_PulseServerBackupIntervalDay, DayOfWeek.Tuesday, "Tuesday");
                    AddList(sync_attribute_PulseServerBackupIntervalDay, DayOfWeek.Wednesday, "Wednesday");
                    AddList(sync_attribute_PulseServerBackupIntervalDay, DayOfWeek.Thursday, "Thursday");
                    AddList(sync_attribute_PulseServerBackupIntervalDay, DayOfWeek.Friday, "Friday");
                    AddList(sync_attribute_PulseServerBackupIntervalDay, DayOfWeek.Saturday, "Saturday");
                    AddList(sync_attribute_PulseServerBackupIntervalDay, DayOfWeek.Sunday, "Sunday");

                    // new DateTime() is midnight, so AddHours(i) gives 00:00 through 23:00.
                    // ToShortTimeString follows the current culture (for i = 13, "1:00 PM" in
                    // en-US, "13:00" in many others), and the same text is used as both value and
                    // label.
                    for (int i = 0; i < 24; i++)
                    {
                        DateTime time = new DateTime();
                        time = time.AddHours(i);
                        AddList(sync_attribute_PulseServerBackupIntervalTime, time.ToShortTimeString(), time.ToShortTimeString());
                    }
                }
                else
                {
                    // Removing the group lets the flow panel move the services group to the top.
                    // The combo boxes stay empty but still exist for OnUpdateUI.
                    flowLayoutPanel1.Controls.Remove(groupBox1);
                }
			}

			InitializeServicesGrid();
		}

		void DisplayMessage(string message)
		{
			// Disabling first and clearing Controls removes flowLayoutPanel1 with every child. The
			// label is then placed with a 12-pixel margin inside the 544x300 client area.
			Enabled = false;
			
			Controls.Clear();

            Label label = new Label();
			label.Location = new Point(12, 12);
			label.Size = new Size(520, 276);
			label.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			label.Text = message;

			Controls.Add(label);
		}

		/// <summary>
		/// Rebuilds the grid from mServicesList. CreateCells copies the grid's three columns, and
		/// SetValues fills only name and status, leaving the filler column blank. Collecting rows
		/// first lets AddRange insert them in one call.
		/// </summary>
		void InitializeServicesGrid()
		{
			mServices.Rows.Clear();

			List<DataGridViewRow> rows = new List<DataGridViewRow>();

			foreach (ServiceInfo info in mServicesList)
			{
				DataGridViewRow row = new DataGridViewRow();
				row.CreateCells(mServices);

				row.SetValues(new object[] {info.Name, GetStateString(info.State)});

				row.Tag = info;

				rows.Add(row);
			}

			mServices.Rows.AddRange(rows.ToArray());
		}

		/// <summary>
		/// Any state besides the three listed, including Unknown, shows as "Unknown".
		/// </summary>
		string GetStateString(ServiceRunningState state)
		{
			switch (state)
			{
				case ServiceRunningState.NotFound:
					return "Not Found";

				case ServiceRunningState.Running:
					return "Running";

				case ServiceRunningState.Stopped:
					return "Stopped";

				default:
					return "Unknown";
			}
		}

		/// <summary>
		/// True when at least one selected row's cached state is Running; an empty selection gives
		/// false.
		/// </summary>
		bool AreServicesStarted()
		{
			List<ServiceInfo> selected = new List<ServiceInfo>(from DataGridViewRow row in mServices.SelectedRows select row.Tag as ServiceInfo);

			ServiceInfo service = selected.Find(a => a.State == ServiceRunningState.Running);

			return (service != null);
		}

		/// <summary>
		/// True when at least one selected row's cached state is Stopped; OnUpdateUI uses this to
		/// enable Start.
		/// </summary>
		bool AreServicesStopped()
		{
			List<ServiceInfo> selected = new List<ServiceInfo>(from DataGridViewRow row in mServices.SelectedRows select row.Tag as ServiceInfo);

			ServiceInfo service = selected.Find(a => a.State == ServiceRunningState.Stopped);

			return (service != null);
		}

		/// <summary>
		/// OnDialogVisible.
		/// </summary>
		/// <param name="e">Contains event data.</param>
		protected override void OnDialogVisible(EventArgs e)
		{
			base.OnDialogVisible(e);
		}

		/// <summary>
		/// OnAcceptInput.
		/// </summary>
		/// <param name="e">Contains event data.</param>
		protected override void OnAcceptInput(EventArgs e)
		{
            base.OnAcceptInput(e);
        }
		
		/// <summary>
		/// OnValidateInput.
		/// </summary>
		/// <param name="e">Gives you control over the event.</param>
		protected override void OnValidateInput(System.ComponentModel.CancelEventArgs e)
		{
            base.OnValidateInput(e);
        }

		/// <summary>
		/// OnControlClicked.
		/// </summary>
		/// <param name="c">Control.</param>
		/// <returns>Returns a bool with the result.</returns>
		protected override bool OnControlClicked(Control c)
		{
		    // Returning true marks the click as handled here; any other control falls through to
		    // the base handler.
		    if (c == mBrowse)
		    {
		        FolderBrowserDialog browseDialog = new FolderBrowserDialog();
				
				browseDialog.RootFolder = Environment.SpecialFolder.MyComputer;

		        try
		        {
		            DialogResult result = browseDialog.ShowDialog(this);

		            // Cancelling leaves the location unchanged but still counts as handled.
		            if (result == DialogResult.Cancel)
		            {
		                return true;
		            }

		            SetControl(sync_attribute_PulseServerBackupLocation, browseDialog.SelectedPath);

		            // Force the file textbox to process its changelist.
		            RunOperation(sync_attribute_PulseServerBackupLocation);

		            return true;
		        }
		        finally
		        {
		            // Runs on both return paths, so the folder dialog is always disposed.
		            browseDialog.Dispose();
		        }
		    }
			else if (c == mServicesStart)
			{
				// Only rows cached as Stopped are tried, and the live status is checked again
				// before Start. WaitForStatus gives each service up to 10 seconds and throws on
				// timeout; that and any other error is reported, and the loop moves on to the next
				// row. The grid shows the new state only after the next OnEditorIdle poll.
				foreach (DataGridViewRow row in mServices.SelectedRows)
				{
					ServiceInfo info = row.Tag as ServiceInfo;
					
					if (info.State == ServiceRunningState.Stopped)
					{
						try
						{
							using (ServiceController sc = new ServiceController(info.WindowsServiceName))
							{
								if (sc.Status == ServiceControllerStatus.Stopped)
								{
									sc.Start();

									sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
								}
							}
						}
						catch (Exception ex)
						{
							UA.ReportException(string.Format("Unable to start {0}: {1}", info.WindowsServiceName, ex.Message));
						}
					}
				}

				return true;
			}

		    return base.OnControlClicked(c);
		}

		/// <summary>
		/// OnUpdateUI.
		/// </summary>
		/// <param name="c">Control.</param>
		protected override void OnUpdateUI(Control c)
		{
            // Daily needs no weekday, so the day list is disabled. With no interval chosen the
            // value is not "Daily", and the list stays enabled.
            if ((GetControl(sync_attribute_PulseServerBackupInterval) as string) == "Daily")
            {
                sync_attribute_PulseServerBackupIntervalDay.Enabled = false;
            }
            else
            {
                sync_attribute_PulseServerBackupIntervalDay.Enabled = true;
            }

			// Reads the cached states from the last idle poll, not live service status.
			mServicesStart.Enabled = AreServicesStopped();

			base.OnUpdateUI(c);
        }

		/// <summary>
		/// OnEditorIdle
		/// </summary>
		/// <param name="e">Contains event data.</param>
		public override void OnEditorIdle(EventArgs e)
		{
			// Polls on every idle while the page is enabled, opening and disposing one
			// ServiceController per row. A status other than Running or Stopped, such as
			// StartPending, gives Unknown in black. Any exception, such as an uninstalled service,
			// gives NotFound in red.
			if (Enabled)
			{
				foreach (DataGridViewRow row in mServices.Rows)
				{
					ServiceInfo info = row.Tag as ServiceInfo;

					ServiceRunningState state = ServiceRunningState.Unknown;
					Color color = Color.Black;

					try
					{
						using (ServiceController sc = new ServiceController(info.WindowsServiceName))
						{
							if (sc.Status == ServiceControllerStatus.Running)
							{
								state = ServiceRunningState.Running;
								color = Color.Green;
							}
							else if (sc.Status == ServiceControllerStatus.Stopped)
							{
								state = ServiceRunningState.Stopped;
								color = Color.Red;
							}
						}
					}
					catch
					{
						state = ServiceRunningState.NotFound;
						color = Color.Red;
					}

					// Storing the state on the shared ServiceInfo is what lets AreServicesStopped
					// and the Start handler see the latest poll.
					info.State = state;

					// Addressing the cell by mStatusColumn.Index keeps this correct if the column
					// order changes.
					row.Cells[mStatusColumn.Index].Value = GetStateString(state);
					row.Cells[mStatusColumn.Index].Style.ForeColor = color;
				}
			}

			base.OnEditorIdle(e);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.sync_attribute_PulseServerBackupIntervalTime = new System.Windows.Forms.ComboBox();
            this.sync_attribute_PulseServerBackupIntervalDay = new System.Windows.Forms.ComboBox();
            this.sync_attribute_PulseServerBackupInterval = new System.Windows.Forms.ComboBox();
            this.mBrowse = new System.Windows.Forms.Button();
            this.sync_attribute_PulseServerBackupLocation = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.mServiceStatusGroup = new System.Windows.Forms.GroupBox();
            this.mServicesStart = new System.Windows.Forms.Button();
            this.mServices = new System.Windows.Forms.DataGridView();
            this.mNameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mStatusColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mFillerColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.groupBox1.SuspendLayout();
            this.mServiceStatusGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mServices)).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.groupBox1.AutoSize = true;
            this.groupBox1.Controls.Add(this.sync_attribute_PulseServerBackupIntervalTime);
            this.groupBox1.Controls.Add(this.sync_attribute_PulseServerBackupIntervalDay);
            this.groupBox1.Controls.Add(this.sync_attribute_PulseServerBackupInterval);
            this.groupBox1.Controls.Add(this.mBrowse);
            this.groupBox1.Controls.Add(this.sync_attribute_PulseServerBackupLocation);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Location = new System.Drawing.Point(3, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(520, 134);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Database Backup Settings";
            // 
            // sync_attribute_PulseServerBackupIntervalTime
            // 
            this.sync_attribute_PulseServerBackupIntervalTime.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sync_attribute_PulseServerBackupIntervalTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sync_attribute_PulseServerBackupIntervalTime.FormattingEnabled = true;
            this.sync_attribute_PulseServerBackupIntervalTime.Location = new System.Drawing.Point(271, 94);
            this.sync_attribute_PulseServerBackupIntervalTime.Name = "sync_attribute_PulseServerBackupIntervalTime";
            this.sync_attribute_PulseServerBackupIntervalTime.Size = new System.Drawing.Size(124, 21);
            this.sync_attribute_PulseServerBackupIntervalTime.TabIndex = 6;
            // 
            // sync_attribute_PulseServerBackupIntervalDay
            // 
            this.sync_attribute_PulseServerBackupIntervalDay.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sync_attribute_PulseServerBackupIntervalDay.FormattingEnabled = true;
            this.sync_attribute_PulseServerBackupIntervalDay.Location = new System.Drawing.Point(144, 94);
            this.sync_attribute_PulseServerBackupIntervalDay.Name = "sync_attribute_PulseServerBackupIntervalDay";
            this.sync_attribute_PulseServerBackupIntervalDay.Size = new System.Drawing.Size(121, 21);
            this.sync_attribute_PulseServerBackupIntervalDay.TabIndex = 5;
            // 
            // sync_attribute_PulseServerBackupInterval
            // 
            this.sync_attribute_PulseServerBackupInterval.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sync_attribute_PulseServerBackupInterval.FormattingEnabled = true;
            this.sync_attribute_PulseServerBackupInterval.Location = new System.Drawing.Point(16, 94);
            this.sync_attribute_PulseServerBackupInterval.Name = "sync_attribute_PulseServerBackupInterval";
            this.sync_attribute_PulseServerBackupInterval.Size = new System.Drawing.Size(121, 21);
            this.sync_attribute_PulseServerBackupInterval.TabIndex = 4;
            // 
            // mBrowse
            // 
            this.mBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mBrowse.Location = new System.Drawing.Point(401, 46);
            this.mBrowse.Name = "mBrowse";
            this.mBrowse.Size = new System.Drawing.Size(104, 23);
            this.mBrowse.TabIndex = 2;
            this.mBrowse.Text = "Browse...";
            this.mBrowse.UseVisualStyleBackColor = true;
            // 
            // sync_attribute_PulseServerBackupLocation
            // 
            this.sync_attribute_PulseServerBackupLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sync_attribute_PulseServerBackupLocation.Location = new System.Drawing.Point(16, 46);
            this.sync_attribute_PulseServerBackupLocation.Name = "sync_attribute_PulseServerBackupLocation";
            this.sync_attribute_PulseServerBackupLocation.Size = new System.Drawing.Size(379, 20);
            this.sync_attribute_PulseServerBackupLocation.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 29);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(51, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Location:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(16, 78);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(64, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Day && Time:";
            // 
            // mServiceStatusGroup
            // 
            this.mServiceStatusGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mServiceStatusGroup.AutoSize = true;
            this.mServiceStatusGroup.Controls.Add(this.mServicesStart);
            this.mServiceStatusGroup.Controls.Add(this.mServices);
            this.mServiceStatusGroup.Location = new System.Drawing.Point(3, 143);
            this.mServiceStatusGroup.Name = "mServiceStatusGroup";
            this.mServiceStatusGroup.Size = new System.Drawing.Size(520, 136);
            this.mServiceStatusGroup.TabIndex = 2;
            this.mServiceStatusGroup.TabStop = false;
            this.mServiceStatusGroup.Text = "Services";
            // 
            // mServicesStart
            // 
            this.mServicesStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mServicesStart.Location = new System.Drawing.Point(401, 23);
            this.mServicesStart.Name = "mServicesStart";
            this.mServicesStart.Size = new System.Drawing.Size(104, 23);
            this.mServicesStart.TabIndex = 1;
            this.mServicesStart.Text = "Start";
            this.mServicesStart.UseVisualStyleBackColor = true;
            // 
            // mServices
            // 
            this.mServices.AllowUserToAddRows = false;
            this.mServices.AllowUserToDeleteRows = false;
            this.mServices.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mServices.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.mServices.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.mNameColumn,
            this.mStatusColumn,
            this.mFillerColumn});
            this.mServices.Location = new System.Drawing.Point(16, 23);
            this.mServices.Name = "mServices";
            this.mServices.ReadOnly = true;
            this.mServices.RowHeadersVisible = false;
            this.mServices.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.mServices.Size = new System.Drawing.Size(379, 94);
            this.mServices.TabIndex = 0;
            // 
            // mNameColumn
            // 
            this.mNameColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.mNameColumn.HeaderText = "Name";
            this.mNameColumn.Name = "mNameColumn";
            this.mNameColumn.ReadOnly = true;
            this.mNameColumn.Width = 60;
            // 
            // mStatusColumn
            // 
            this.mStatusColumn.HeaderText = "Status";
            this.mStatusColumn.Name = "mStatusColumn";
            this.mStatusColumn.ReadOnly = true;
            // 
            // mFillerColumn
            // 
            this.mFillerColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.mFillerColumn.HeaderText = "";
            this.mFillerColumn.Name = "mFillerColumn";
            this.mFillerColumn.ReadOnly = true;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.groupBox1);
            this.flowLayoutPanel1.Controls.Add(this.mServiceStatusGroup);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(544, 300);
            this.flowLayoutPanel1.TabIndex = 3;
            this.flowLayoutPanel1.WrapContents = false;
            // 
            // MaintenanceDialogPage
            // 
            this.ClientSize = new System.Drawing.Size(544, 300);
            this.Controls.Add(this.flowLayoutPanel1);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(560, 336);
            this.Name = "MaintenanceDialogPage";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Maintenance";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.mServiceStatusGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mServices)).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion
	}
}
