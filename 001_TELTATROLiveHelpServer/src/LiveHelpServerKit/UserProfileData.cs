/*
 * Holds one user profile as a DataTable with a single row, and maps each column to a typed
 * property over that row. The constructor declares thirteen columns and adds one blank row. Every
 * getter casts Rows[0][column], and every setter writes into the same cell. The blank row holds
 * DBNull in every column, so reading any property before it is assigned throws
 * InvalidCastException, including the string ones.
 */
using System;
using System.Data;
using TELTATRO.LiveHelpCommonKit;

namespace TELTATRO.LiveHelpServerKit
{
    public class UserProfileData : DataTable
    {
        #region Constructors
        /// <summary>
        /// Column names and types must match the keys and casts in the properties; a renamed column
        /// fails only when its property is used, not here.
        /// </summary>
        public UserProfileData()
        {
            Columns.Add("Guid", typeof(Guid));
            Columns.Add("PendingGuid", typeof(Guid));
            Columns.Add("SecretGuid", typeof(Guid));
            Columns.Add("Timestamp", typeof(DateTime));
            // Stored as the UserProfileStatus enum, matching the cast in the Status getter.
            Columns.Add("Status", typeof(UserProfileStatus));
            Columns.Add("Username", typeof(string));
            Columns.Add("EmailAddress", typeof(string));
            Columns.Add("FirstName", typeof(string));
            Columns.Add("LastName", typeof(string));
            Columns.Add("Country", typeof(string));
            Columns.Add("Zip", typeof(string));
            // Typed with the nested LiveHelpServerController.Gender enum, so the getter unboxes
            // straight to that type.
            Columns.Add("Gender", typeof(LiveHelpServerController.Gender));
            Columns.Add("UILanguageOrder", typeof(string));
            // Must remain the only row and the first one: all accessors read and write Rows[0], so
            // an empty Rows makes them throw IndexOutOfRangeException.
            this.Rows.Add();
        }
        #endregion
        public Guid Guid
        {
            get { return (Guid)this.Rows[0]["Guid"]; }
            set { this.Rows[0]["Guid"] = value; }
        }
        public Guid PendingGuid
        {
            get { return (Guid)this.Rows[0]["PendingGuid"]; }
            set { this.Rows[0]["PendingGuid"] = value; }
        }
        public Guid SecretGuid
        {
            get { return (Guid)this.Rows[0]["SecretGuid"]; }
            set { this.Rows[0]["SecretGuid"] = value; }
        }
        public DateTime Timestamp
        {
            get { return (DateTime)this.Rows[0]["Timestamp"]; }
            set { this.Rows[0]["Timestamp"] = value; }
        }
        public UserProfileStatus Status
        {
            get { return (UserProfileStatus)this.Rows[0]["Status"]; }
            set { this.Rows[0]["Status"] = value; }
        }
        public string Username
        {
            get { return (string)this.Rows[0]["Username"]; }
            set { this.Rows[0]["Username"] = value; }
        }
        public string EmailAddress
        {
            get { return (string)this.Rows[0]["EmailAddress"]; }
            set { this.Rows[0]["EmailAddress"] = value; }
        }
        public string FirstName
        {
            get { return (string)this.Rows[0]["FirstName"]; }
            set { this.Rows[0]["FirstName"] = value; }
        }
        public string LastName
        {
            get { return (string)this.Rows[0]["LastName"]; }
            set { this.Rows[0]["LastName"] = value; }
        }
        public string Country
        {
            get { return (string)this.Rows[0]["Country"]; }
            set { this.Rows[0]["Country"] = value; }
        }
        public string Zip
        {
            get { return (string)this.Rows[0]["Zip"]; }
            set { this.Rows[0]["Zip"] = value; }
        }
        public LiveHelpServerController.Gender Gender
        {
            get { return (LiveHelpServerController.Gender)this.Rows[0]["Gender"]; }
            set { this.Rows[0]["Gender"] = value; }
        }
        /// <summary>
        /// Uses the same Rows[0] access as the other properties, written without the this
        /// qualifier.
        /// </summary>
        public string UILanguageOrder
        {
            get
            {
                return (string)Rows[0]["UILanguageOrder"];
            }
            set
            {
                Rows[0]["UILanguageOrder"] = value;
            }
        }
    }
}
