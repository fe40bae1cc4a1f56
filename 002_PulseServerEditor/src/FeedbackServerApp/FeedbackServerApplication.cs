namespace App.FeedbackServerApp
{
  using System;
  using TELTATRO.AppKit;
  using TELTATRO.CoreKit;
  using TELTATRO.LiveHelpServerKit;

  /// <summary>
  /// FeedbackServer Application
  /// </summary>
  public class FeedbackServerApplication : Application
  {
    /// <summary>
    /// Gets a value indicating whether this <see cref="Application"/> is hosted in WPF.
    /// </summary>
    /// <value><c>true</c> if WPF hosted; otherwise, <c>false</c>.</value>
    public override bool WpfHosted
    {
      get { return true; }
    }

    /// <summary>
    /// Gets the registry root.
    /// </summary>
    /// <value>The registry root.</value>
    public override string RegistryRoot
    {
      // This value is also passed to the update checker created in InitShared, so changing it
      // changes the key both are built with.
      get { return "Pulse"; }
    }

    /// <summary>
    /// Gets the title.
    /// </summary>
    /// <value>The title.</value>
    public override string Title
    {
      get { return ProductConfiguration.ProductTitle; }
    }

    /// <summary>
    /// Gets the about image file.
    /// </summary>
    /// <value>The about image file.</value>
    public override string AboutImageFile
    {
      get { return "resources:Images/About.png"; }
    }

    /// <summary>
    /// Gets the splash image file.
    /// </summary>
    /// <value>The splash image file.</value>
    public override string SplashImageFile
    {
      get { return "resources:Images/Splash.png"; }
    }

    /// <summary>
    /// Gets the release status.
    /// </summary>
    /// <value>The release status.</value>
    public override ReleaseStatus ReleaseStatus
    {
      get { return ProductConfiguration.ProductReleaseStatus; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FeedbackServerApplication"/> class.
    /// </summary>
    public FeedbackServerApplication()
    {
      // Branding and program version are process-wide globals, not per-instance settings.
      TELTATRO.CoreKit.Branding.Name = Brand.Torbetra;
      TELTATRO.CoreKit.Branding.Version = BrandVersion.B3_2010;
      TELTATRO.CoreKit.GlobalVariables.ProgramVersion = "V3";

      // Set the Trial Expiration Date if Alpha or Beta
      if (this.ReleaseStatus != ReleaseStatus.GoldMaster)
      {
        // Only pre-release builds get an expiry; GoldMaster keeps whatever the base class defaults
        // to.
        this.ExpiresOn = ProductConfiguration.ExpiresOn;
      }

      this.Icon = TELTATRO.AppKit.ApplicationResources.Shared.GetSharedIcon(typeof(Resources), "Application.Icon");
    }

    /// <summary>
    /// Registers the file extensions.
    /// </summary>
    protected override void RegisterFileExtensions()
    {
    }

    /// <summary>
    /// Initializes the shared.
    /// </summary>
    protected override void InitShared()
    {
      // Base initialization runs first, so every assignment below takes precedence over one it
      // makes.
      base.InitShared();

      var publicKey = new Url("resources:Activation/Public.xml");

      GlobalVariables.ApplicationReleaseDate = ProductConfiguration.ApplicationReleaseDate;

      // The controller gets the license data file path here; SetFilePermissions in the MDI editor
      // grants the service account access to that same file.
      this.LicenseController = new PulseLicenseController(null, true, ProductConfiguration.LicenseDataFilePath, true);
      this.LicenseController.PublicKey = publicKey;

      this.LicenseController.ECommercePage = "https://www.vendor-store.example/store/addskutocart.aspx?sku=PFEDNEN0101N00";

      this.LicenseController.ECommerceSubscriptionPage = "https://www.vendor-store.example/store/addskutocart.aspx?sku=RFEDNEN0101N00";

      Url connectWizardIcon = new Url("resources:Images/PulseWizard.ico");
      this.LicenseController.WizardIcon = connectWizardIcon;

      this.WizardIcon = connectWizardIcon;

      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      // The text is shown as built, including the trailing blank line.
      builder.AppendLine("Until you register your copy of Pulse, you will be unable to take advantage of the following:");
      builder.AppendLine("");
      builder.AppendLine("- Contacting TorbeTra’s technical support team for assistance");
      builder.AppendLine("- Receiving important notifications about product upgrades");
      builder.AppendLine("");

      this.LicenseController.RegisterBenefits = builder.ToString();

      System.Text.StringBuilder builder2 = new System.Text.StringBuilder();
      builder2.AppendLine("In trial mode, TorbeTra Pulse is limited to 10 internal and external users.");

      this.LicenseController.TrialLimitations = builder2.ToString();

      // Pre-release builds get a longer trial (40) than GoldMaster (30).
      if (this.ReleaseStatus != ReleaseStatus.GoldMaster)
      {
        this.LicenseController.TrialLength = 40;
      }
      else
      {
        this.LicenseController.TrialLength = 30;
      }

      // KeyVersion is a string and TrialVersion an int; both hold 3 and should move together.
      this.LicenseController.KeyVersion = 3.ToString();
      this.LicenseController.TrialVersion = 3;

      // Picks the bug-report target: Alpha, every other pre-release as Beta, or GoldMaster.
      if (TELTATRO.CoreKit.GlobalVariables.ReleaseStatus != ReleaseStatus.GoldMaster)
      {
        if (TELTATRO.CoreKit.GlobalVariables.ReleaseStatus == ReleaseStatus.Alpha)
        {
          this.DebugReportUrl = new Url("http://www.vendor-store.example/bugs/submit.aspx?p=Pulse&v=3.3%20Alpha"); 
        }
        else
        {
          this.DebugReportUrl = new Url("http://www.vendor-store.example/bugs/submit.aspx?p=Pulse&v=3.3%20Beta");           
        }
      }
      else
      {
        this.DebugReportUrl = new Url("http://www.vendor-store.example/bugs/submit.aspx?p=Pulse&v=3.x"); 
      }

      this.CheckForUpdatesController =
        new B3.CheckForUpdatesKit.CheckForUpdatesController(this.RegistryRoot);

      this.LicenseController.WizardColorTheme = "#15478b";
      // Theme colour and resource folder for the license wizard pages.
      this.LicenseController.WizardThemePath = new TELTATRO.CoreKit.Url("resources:LicenseUI/");
    }
  }
}
