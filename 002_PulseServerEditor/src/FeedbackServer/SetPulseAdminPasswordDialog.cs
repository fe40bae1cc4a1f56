namespace App.FeedbackServer
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Drawing;
  using System.Windows.Forms;
  using TELTATRO.AppKit;
  using TELTATRO.CoreKit;

  /// <summary>
  /// Change password dialog used in Security section.
  /// </summary>
  public class SetPulseAdminPasswordDialog : Dialog
  {
    /// <summary>
    /// This empty map is replaced in the constructor by the default score colours.
    /// </summary>
    private Dictionary<PasswordScore, Color> mColorMap = new Dictionary<PasswordScore, Color>();
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label lbPasswordStrength;
    private System.Windows.Forms.TextBox mAdminPassword;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Button button1;

    /// <summary>
    /// Initializes a new instance of the <see cref="SetPulseAdminPasswordDialog" /> class.
    /// </summary>
    public SetPulseAdminPasswordDialog()
    {
      this.InitializeComponent();

      this.mColorMap = PasswordScoreUtil.GetDefaultScoreColors();
    }

    /// <summary>
    /// Gets the password.
    /// </summary>
    /// <value>The password.</value>
    public string Password
    {
      // Trimmed the same way as in validation, so the checked value is the one returned. For
      // example, "  secret1 " becomes "secret1".
      get { return this.mAdminPassword.Text.Trim(); }
    }

    /// <summary>
    /// Called when [dialog init].
    /// </summary>
    /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
    protected override void OnDialogInit(EventArgs e)
    {
      base.OnDialogInit(e);

      // Sets the strength label for any text already present, since it stays blank until the first
      // check.
      this.CheckPasswordStrength(this.mAdminPassword);
    }

    /// <summary>
    /// Called when the text changes.
    /// </summary>
    /// <param name="c">The Control.</param>
    protected override void OnTextChanged(Control c)
    {
      // Check PasswordStrength when mAdminPassword is changed.
      if (c == this.mAdminPassword)
      {
        this.CheckPasswordStrength(c);
        // Returning here skips base.OnTextChanged for the password box only; other controls still
        // reach the base handler.
        return;
      }

      base.OnTextChanged(c);
    }

    /// <summary>
    /// Called when validating input before accepting value.
    /// </summary>
    /// <param name="e">The <see cref="CancelEventArgs" /> instance containing the event data.</param>
    protected override void OnValidateInput(CancelEventArgs e)
    {
      if (!this.ValidateNonEmpty(this.mAdminPassword, "Password"))
      {
        e.Cancel = true;
        return;
      }

      // Only the minimum length is checked here. The 64-character limit comes from the text box's
      // MaxLength, which counts the text before trimming.
      string password = this.mAdminPassword.Text.Trim();
      
      // checking for password length, between 6 to 64 characters
      if (password.Length < 6)
      {
        this.UA.ReportException("The password needs to be 6 characters or more in length.");
        this.ShowValidationError(this.mAdminPassword);
        e.Cancel = true;
        return;
      }
      
      // reject the default password
      if (password == "pass@word1")
      {
        // This is an exact, case-sensitive match against the trimmed text, so any change in case
        // or added characters gets past this check.
        this.UA.ReportException("You have entered the default password for PulseAdmin account. Enter a different password.");
        this.ShowValidationError(this.mAdminPassword);
        e.Cancel = true;
        return;
      }

      base.OnValidateInput(e);
    }

    private void CheckPasswordStrength(Control c)
    {
      var score = PasswordScoreUtil.CheckingPasswordStrength(c.Text.Trim());
      string strength = PasswordScoreUtil.GetPasswordScoreString(score);

      this.lbPasswordStrength.Text = strength;
      // The indexer throws KeyNotFoundException if the score has no entry in the colour map, so
      // every score that PasswordScoreUtil can return needs a colour.
      this.lbPasswordStrength.ForeColor = this.mColorMap[score];
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
      this.label3 = new System.Windows.Forms.Label();
      this.lbPasswordStrength = new System.Windows.Forms.Label();
      this.mAdminPassword = new System.Windows.Forms.TextBox();
      this.label2 = new System.Windows.Forms.Label();
      this.button1 = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(12, 57);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(96, 13);
      this.label3.TabIndex = 6;
      this.label3.Text = "Password Strength";
      // 
      // lbPasswordStrength
      // 
      this.lbPasswordStrength.AutoSize = true;
      this.lbPasswordStrength.Location = new System.Drawing.Point(134, 57);
      this.lbPasswordStrength.Name = "lbPasswordStrength";
      this.lbPasswordStrength.Size = new System.Drawing.Size(0, 13);
      this.lbPasswordStrength.TabIndex = 7;
      // 
      // mAdminPassword
      // 
      this.mAdminPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mAdminPassword.Location = new System.Drawing.Point(15, 34);
      this.mAdminPassword.MaxLength = 64;
      this.mAdminPassword.Name = "mAdminPassword";
      this.mAdminPassword.PasswordChar = '*';
      this.mAdminPassword.Size = new System.Drawing.Size(328, 20);
      this.mAdminPassword.TabIndex = 5;
      this.mAdminPassword.UseSystemPasswordChar = true;
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(12, 18);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(53, 13);
      this.label2.TabIndex = 4;
      this.label2.Text = "Password";
      // 
      // button1
      // 
      this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.button1.Location = new System.Drawing.Point(268, 80);
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size(75, 23);
      this.button1.TabIndex = 8;
      this.button1.Text = "OK";
      this.button1.UseVisualStyleBackColor = true;
      // 
      // SetPulseAdminPasswordDialog
      // 
      this.AcceptButton = this.button1;
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
      this.ClientSize = new System.Drawing.Size(355, 116);
      this.Controls.Add(this.button1);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.lbPasswordStrength);
      this.Controls.Add(this.mAdminPassword);
      this.Controls.Add(this.label2);
      this.MinimumSize = new System.Drawing.Size(371, 154);
      this.Name = "SetPulseAdminPasswordDialog";
      this.Text = "Set PulseAdmin Password";
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}
