/*
 * Exposes a web site's settings as typed properties over the base configuration's attribute store:
 * database connection, backups, mail, activation pages, server keys and a mode flag. Each property
 * reads and writes one attribute under a fixed string name. The SMTP password and AppLog pass
 * through StringCipher, so the store holds ciphertext while callers see plain text.
 * GetDefaultAttributeValue supplies fallback values for some attribute names, and Clear resets
 * every property.
 */
using System;

using TELTATRO.CoreKit;
using TELTATRO.WebServiceKit;

namespace TELTATRO.LiveHelpServerKit
{
	public class FeedbackServerWebSiteConfiguration : WebSiteConfiguration
	{
		public string SQLServer { get { return LookupAttributeString("PulseServerSQLServer", null); } set { SetAttributeString("PulseServerSQLServer", value); } }
		public string SQLUsername { get { return LookupAttributeString("PulseServerSQLUsername", null); } set { SetAttributeString("PulseServerSQLUsername", value); } }
		public string SQLPassword { get { return LookupAttributeString("PulseServerSQLPassword", null); } set { SetAttributeString("PulseServerSQLPassword", value); } }
		public string BackupLocation { get { return LookupAttributeString("PulseServerBackupLocation", null); } set { SetAttributeString("PulseServerBackupLocation", value); } }
		public string BackupInterval { get { return LookupAttributeString("PulseServerBackupInterval", null); } set { SetAttributeString("PulseServerBackupInterval", value); } }
		public string BackupIntervalDay { get { return LookupAttributeString("PulseServerBackupIntervalDay", null); } set { SetAttributeString("PulseServerBackupIntervalDay", value); } }
		public string BackupIntervalTime { get { return LookupAttributeString("PulseServerBackupIntervalTime", null); } set { SetAttributeString("PulseServerBackupIntervalTime", value); } }
		public string DatabaseName { get { return LookupAttributeString("PulseServerDatabaseName", null); } set { SetAttributeString("PulseServerDatabaseName", value); } }

		public string SmtpServer { get { return LookupAttributeString("PulseServerSmtpServer", null); } set { SetAttributeString("PulseServerSmtpServer", value); } }
		public string SmtpUserName { get { return LookupAttributeString("PulseServerSmtpUserName", null); } set { SetAttributeString("PulseServerSmtpUserName", value); } }
		/// <summary>
		/// The cipher key is the attribute name itself. The getter returns a null or empty stored
		/// value as-is without decrypting it. The setter stores null for null, but an empty string
		/// still goes through Encrypt.
		/// </summary>
		public string SmtpPassword { get { string passwordCipher = LookupAttributeString("PulseServerSmtpPassword", null); return string.IsNullOrEmpty(passwordCipher) ? passwordCipher : StringCipher.Decrypt(passwordCipher, "PulseServerSmtpPassword"); } set { string passwordCipher = null; if (value != null) { passwordCipher = StringCipher.Encrypt(value, "PulseServerSmtpPassword"); } SetAttributeString("PulseServerSmtpPassword", passwordCipher); } }
		public string SmtpFromAddress { get { return LookupAttributeString("PulseServerSmtpFromAddress", null); } set { SetAttributeString("PulseServerSmtpFromAddress", value); } }

		public string UserProfileActivationSuccessPage { get { return LookupAttributeString("PulseServerUserProfileActivationSuccessPage", null); } set { SetAttributeString("PulseServerUserProfileActivationSuccessPage", value); } }
		public string UserProfileActivationFailurePage { get { return LookupAttributeString("PulseServerUserProfileActivationFailurePage", null); } set { SetAttributeString("PulseServerUserProfileActivationFailurePage", value); } }

		/// <summary>
		/// Attribute names differ from property names here ("PulseServerKey", "PulseServerUrl"), so
		/// search by the attribute string when tracing stored values.
		/// </summary>
		public string FeedbackServerKey { get { return LookupAttributeString("PulseServerKey", null); } set { SetAttributeString("PulseServerKey", value); } }

		public string PulseServer { get { return LookupAttributeString("PulseServerUrl", null); } set { SetAttributeString("PulseServerUrl", value); } }
		public string SecretKey { get { return LookupAttributeString("PulseServerSecretKey", null); } set { SetAttributeString("PulseServerSecretKey", value); } }
		public bool IsTorbeTraMode { get { return LookupAttributeBool("PulseIsTorbeTraMode"); } set { SetAttribute("PulseIsTorbeTraMode", value); } }

		/// <summary>
		/// Unlike the neighbouring properties, this passes "Pulse" rather than null as the lookup
		/// default.
		/// </summary>
		public string PulseDatabaseName { get { return LookupAttributeString("PulseDatabaseName", "Pulse"); } set { SetAttributeString("PulseDatabaseName", value); } }
		/// <summary>
		/// Uses the same cipher scheme as SmtpPassword, keyed by "PulseAppLog". The lookup default
		/// is string.Empty, so an unset value yields empty rather than null, and IsNullOrEmpty then
		/// skips decryption.
		/// </summary>
		public string AppLog { get { string appLogCipher = LookupAttributeString("PulseAppLog", string.Empty); return string.IsNullOrEmpty(appLogCipher) ? appLogCipher : StringCipher.Decrypt(appLogCipher, "PulseAppLog"); } set { string appLogCipher = null; if (value != null) { appLogCipher = StringCipher.Encrypt(value, "PulseAppLog"); } SetAttributeString("PulseAppLog", appLogCipher); } }

		public FeedbackServerWebSiteConfiguration(string webSite, string virtualPath) : base(webSite, virtualPath) { }

		/// <summary>
		/// Returns a fixed default for each listed attribute name. SQLUsername and SQLPassword
		/// explicitly return null, ignoring defValue. Any unlisted name returns defValue unchanged.
		/// </summary>
		public override object GetDefaultAttributeValue(string attribute, object defValue)
		{
			if (attribute == "PulseServerSQLServer") { return "localhost\\SQLEXPRESS"; }
			if (attribute == "PulseServerSQLUsername") { return null; }
			if (attribute == "PulseServerSQLPassword") { return null; }
			if (attribute == "PulseServerSmtpServer") { return "localhost"; }
			if (attribute == "PulseServerSmtpFromAddress") { return "PulseRegistration@feedback.example"; }
			if (attribute == "PulseServerBackupLocation") { return "C:\\Databases"; }
			if (attribute == "PulseServerBackupInterval") { return "Daily"; }
			if (attribute == "PulseServerBackupIntervalDay") { return "Sunday"; }
			// new DateTime() is midnight on 1 January of year 1, so this yields midnight in the
			// current culture's short time format, e.g. "12:00 AM" under en-US.
			if (attribute == "PulseServerBackupIntervalTime") { return new DateTime().ToShortTimeString(); }

			return defValue;
		}

		/// <summary>
		/// Writes null through every string property. The two ciphered setters therefore store null
		/// instead of calling Encrypt.
		/// </summary>
		public void Clear()
		{
			SQLServer = null;
			SQLUsername = null;
			SQLPassword = null;

			BackupLocation = null;
			BackupInterval = null;
			BackupIntervalDay = null;
			BackupIntervalTime = null;

			DatabaseName = null;

			SmtpServer = null;
			SmtpUserName = null;
			SmtpPassword = null;
			SmtpFromAddress = null;

			UserProfileActivationSuccessPage = null;
			UserProfileActivationFailurePage = null;

			FeedbackServerKey = null;
			SecretKey = null;
			PulseServer = null;
			PulseDatabaseName = null;
			AppLog = null;
			// The flag is written only when it is currently true, so an already-false flag leaves
			// the store untouched.
			if (IsTorbeTraMode)
			{
				IsTorbeTraMode = false;
			}
		}
	}
}
