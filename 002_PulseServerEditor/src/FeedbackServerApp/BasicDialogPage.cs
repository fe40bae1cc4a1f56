/*
 * Shows a General page with the server's SQL Server and web site settings in read-only text boxes,
 * plus buttons to test each connection and open the site. OnControlClicked checks which button was
 * pressed. Each test shows its outcome through UA and returns true to mark the click handled.
 * Clicks on other controls go to the base dialog. The SQL and web test values come from the
 * configuration of the root FeedbackServerMdiEditor, which is looked up again on every access.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.SqlKit;
using B3.InstallFeedbackServerKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.WebServiceKit;

using S = Client.Service.FeedbackExplorer;
using System.Text;

namespace App.FeedbackServerApp
{
	/// <summary>
	/// Summary description for BasicDialogPage.
	/// </summary>
	public class BasicDialogPage : Dialog
	{
    /// <summary>
    /// Assumes the root editor is a FeedbackServerMdiEditor. For any other root, the as-cast leaves
    /// e null.
    /// </summary>
    private FeedbackServerWebSiteConfiguration Configuration
    {
      get
      {
        FeedbackServerMdiEditor e = FindCallerEditor().RootEditor as FeedbackServerMdiEditor;
        return e.Configuration;
      }
    }

    /// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox sync_attribute_PulseServerSQLServer;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.Button mSQLTest;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.Button mWebSiteTest;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.TextBox sync_attribute_PulseServerWebSite;
    private System.Windows.Forms.TextBox sync_attribute_PulseServerDatabaseName;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.Button mViewWebSite;
    private System.Windows.Forms.TextBox sync_attribute_PulseServerUrl;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox sync_attribute_PulseDatabaseName;

		public BasicDialogPage()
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

    protected override void OnDialogInit(EventArgs e)
    {
      base.OnDialogInit(e);
    }
    
    protected override void OnUpdateUI(Control c)
    {
      base.OnUpdateUI(c);
    }
    
    protected override void OnDialogVisible(EventArgs e)
    {
      base.OnDialogVisible(e);
    }
    
    protected override void OnAcceptInput(EventArgs e)
    {
      base.OnAcceptInput(e);
    }

    protected override void OnValidateInput(CancelEventArgs e)
    {
      base.OnValidateInput(e);
    }

    protected override bool OnControlClicked(Control c)
    {
      if (c == mSQLTest)
      {
        // The server name comes from the text box, while the database name and credentials come
        // from the configuration. The using block disposes the controller after the result has
        // been shown.
        using (SqlTestController opc = new SqlTestController(sync_attribute_PulseServerSQLServer.Text, Configuration.DatabaseName, Configuration.SQLUsername, Configuration.SQLPassword))
        {
          // Any exception from Run changes the outcome to failed, whatever its type. The
          // exception's details are not shown.
          string results = "succeeded";
          try
          {
            opc.Run();
          }
          catch
          {
            results = "failed";
          }
          // Example: if server SQL01 throws during Run, the message reads "Connection to SQL01
          // failed."
          UA.Format("Connection to {0} {1}.", sync_attribute_PulseServerSQLServer.Text, results);
          UA.ConfirmOK();
        }
        return true;
      }

      if (c == mWebSiteTest)
      {
        // The service endpoint path is joined to the configured PulseServer address. The same full
        // URL is printed when the test fails.
        IUrl url = new Url(Configuration.PulseServer, "Feedback/Service.FeedbackExplorer/Service.asmx");
        bool testSucceeded = false;
        StringBuilder message = new StringBuilder("Web site test");
        string exceptionMessage = null;
        try
        {
          S.ServiceClient client = new S.ServiceClient(url.ToString());
          // Both a false result and an exception count as failure. Only the exception case
          // supplies text to show.
          testSucceeded = client.PerformTest(Configuration.SecretKey);
        }
        catch (Exception ex)
        {
          exceptionMessage = ex.Message;
        }
        if (testSucceeded)
        {
          message.AppendFormat(" {0}", "succeeded.");
        }
        else
        {
          // Example: an exception with the message "Timeout" produces "Web site test failed:
          // Timeout", a line break, then "URL: ...". A false return or an empty exception message
          // produces "Web site test failed." followed by the URL line.
          if (!String.IsNullOrEmpty(exceptionMessage))
          {
            message.AppendFormat(" failed: {0}", exceptionMessage);
            message.AppendLine();
          }
          else
          {
            message.AppendLine(" failed.");
          }
          message.AppendFormat("URL: {0}", url.ToString());
        }
        UA.Message = message.ToString();
        UA.ConfirmOK();
        return true;
      }

      if (c == mViewWebSite)
      {
        // Hands the configured PulseServer address to the shell, so it opens with whatever program
        // is registered for it.
        Process.Start(Configuration.PulseServer);
        return true;
      }

      return base.OnControlClicked(c);
    }

    private void InitializeComponent()
		{
      this.label2 = new System.Windows.Forms.Label();
      this.sync_attribute_PulseServerSQLServer = new System.Windows.Forms.TextBox();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.sync_attribute_PulseDatabaseName = new System.Windows.Forms.TextBox();
      this.sync_attribute_PulseServerDatabaseName = new System.Windows.Forms.TextBox();
      this.label8 = new System.Windows.Forms.Label();
      this.mSQLTest = new System.Windows.Forms.Button();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.sync_attribute_PulseServerUrl = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.mViewWebSite = new System.Windows.Forms.Button();
      this.mWebSiteTest = new System.Windows.Forms.Button();
      this.sync_attribute_PulseServerWebSite = new System.Windows.Forms.TextBox();
      this.label3 = new System.Windows.Forms.Label();
      this.groupBox1.SuspendLayout();
      this.groupBox2.SuspendLayout();
      this.SuspendLayout();
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(15, 25);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(72, 13);
      this.label2.TabIndex = 0;
      this.label2.Text = "Server Name:";
      // 
      // sync_attribute_PulseServerSQLServer
      // 
      this.sync_attribute_PulseServerSQLServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.sync_attribute_PulseServerSQLServer.Location = new System.Drawing.Point(152, 22);
      this.sync_attribute_PulseServerSQLServer.Name = "sync_attribute_PulseServerSQLServer";
      this.sync_attribute_PulseServerSQLServer.ReadOnly = true;
      this.sync_attribute_PulseServerSQLServer.Size = new System.Drawing.Size(333, 20);
      this.sync_attribute_PulseServerSQLServer.TabIndex = 1;
      // 
      // groupBox1
      // 
      this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.groupBox1.Controls.Add(this.sync_attribute_PulseDatabaseName);
      this.groupBox1.Controls.Add(this.sync_attribute_PulseServerDatabaseName);
      this.groupBox1.Controls.Add(this.label8);
      this.groupBox1.Controls.Add(this.mSQLTest);
      this.groupBox1.Controls.Add(this.sync_attribute_PulseServerSQLServer);
      this.groupBox1.Controls.Add(this.label2);
      this.groupBox1.Location = new System.Drawing.Point(12, 12);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Padding = new System.Windows.Forms.Padding(12);
      this.groupBox1.Size = new System.Drawing.Size(500, 137);
      this.groupBox1.TabIndex = 0;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "SQL Server";
      // 
      // sync_attribute_PulseDatabaseName
      // 
      this.sync_attribute_PulseDatabaseName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.sync_attribute_PulseDatabaseName.Location = new System.Drawing.Point(152, 74);
      this.sync_attribute_PulseDatabaseName.Name = "sync_attribute_PulseDatabaseName";
      this.sync_attribute_PulseDatabaseName.ReadOnly = true;
      this.sync_attribute_PulseDatabaseName.Size = new System.Drawing.Size(333, 20);
      this.sync_attribute_PulseDatabaseName.TabIndex = 5;
      // 
      // sync_attribute_PulseServerDatabaseName
      // 
      this.sync_attribute_PulseServerDatabaseName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.sync_attribute_PulseServerDatabaseName.Location = new System.Drawing.Point(152, 48);
      this.sync_attribute_PulseServerDatabaseName.Name = "sync_attribute_PulseServerDatabaseName";
      this.sync_attribute_PulseServerDatabaseName.ReadOnly = true;
      this.sync_attribute_PulseServerDatabaseName.Size = new System.Drawing.Size(333, 20);
      this.sync_attribute_PulseServerDatabaseName.TabIndex = 4;
      // 
      // label8
      // 
      this.label8.AutoSize = true;
      this.label8.Location = new System.Drawing.Point(15, 51);
      this.label8.Name = "label8";
      this.label8.Size = new System.Drawing.Size(61, 13);
      this.label8.TabIndex = 3;
      this.label8.Text = "Databases:";
      // 
      // mSQLTest
      // 
      this.mSQLTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.mSQLTest.Location = new System.Drawing.Point(394, 100);
      this.mSQLTest.Name = "mSQLTest";
      this.mSQLTest.Size = new System.Drawing.Size(91, 23);
      this.mSQLTest.TabIndex = 2;
      this.mSQLTest.Text = "Test";
      this.mSQLTest.UseVisualStyleBackColor = true;
      // 
      // groupBox2
      // 
      this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.groupBox2.Controls.Add(this.sync_attribute_PulseServerUrl);
      this.groupBox2.Controls.Add(this.label1);
      this.groupBox2.Controls.Add(this.mViewWebSite);
      this.groupBox2.Controls.Add(this.mWebSiteTest);
      this.groupBox2.Controls.Add(this.sync_attribute_PulseServerWebSite);
      this.groupBox2.Controls.Add(this.label3);
      this.groupBox2.Location = new System.Drawing.Point(12, 155);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Padding = new System.Windows.Forms.Padding(12);
      this.groupBox2.Size = new System.Drawing.Size(500, 112);
      this.groupBox2.TabIndex = 1;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "Web Site";
      // 
      // sync_attribute_PulseServerUrl
      // 
      this.sync_attribute_PulseServerUrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.sync_attribute_PulseServerUrl.Location = new System.Drawing.Point(152, 48);
      this.sync_attribute_PulseServerUrl.Name = "sync_attribute_PulseServerUrl";
      this.sync_attribute_PulseServerUrl.ReadOnly = true;
      this.sync_attribute_PulseServerUrl.Size = new System.Drawing.Size(333, 20);
      this.sync_attribute_PulseServerUrl.TabIndex = 3;
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(15, 51);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(23, 13);
      this.label1.TabIndex = 2;
      this.label1.Text = "Url:";
      // 
      // mViewWebSite
      // 
      this.mViewWebSite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.mViewWebSite.Location = new System.Drawing.Point(297, 74);
      this.mViewWebSite.Name = "mViewWebSite";
      this.mViewWebSite.Size = new System.Drawing.Size(91, 23);
      this.mViewWebSite.TabIndex = 4;
      this.mViewWebSite.Text = "View";
      this.mViewWebSite.UseVisualStyleBackColor = true;
      // 
      // mWebSiteTest
      // 
      this.mWebSiteTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.mWebSiteTest.Location = new System.Drawing.Point(394, 74);
      this.mWebSiteTest.Name = "mWebSiteTest";
      this.mWebSiteTest.Size = new System.Drawing.Size(91, 23);
      this.mWebSiteTest.TabIndex = 5;
      this.mWebSiteTest.Text = "Test";
      this.mWebSiteTest.UseVisualStyleBackColor = true;
      // 
      // sync_attribute_PulseServerWebSite
      // 
      this.sync_attribute_PulseServerWebSite.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.sync_attribute_PulseServerWebSite.Location = new System.Drawing.Point(152, 22);
      this.sync_attribute_PulseServerWebSite.Name = "sync_attribute_PulseServerWebSite";
      this.sync_attribute_PulseServerWebSite.ReadOnly = true;
      this.sync_attribute_PulseServerWebSite.Size = new System.Drawing.Size(333, 20);
      this.sync_attribute_PulseServerWebSite.TabIndex = 1;
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(15, 25);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(51, 13);
      this.label3.TabIndex = 0;
      this.label3.Text = "Location:";
      // 
      // BasicDialogPage
      // 
      this.ClientSize = new System.Drawing.Size(524, 282);
      this.Controls.Add(this.groupBox2);
      this.Controls.Add(this.groupBox1);
      this.MinimizeBox = false;
      this.MinimumSize = new System.Drawing.Size(540, 320);
      this.Name = "BasicDialogPage";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
      this.Text = "General";
      this.groupBox1.ResumeLayout(false);
      this.groupBox1.PerformLayout();
      this.groupBox2.ResumeLayout(false);
      this.groupBox2.PerformLayout();
      this.ResumeLayout(false);

		}
	}
}
