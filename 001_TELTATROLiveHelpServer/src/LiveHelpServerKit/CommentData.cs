/*
 * Holds one comment as a DataTable with exactly one row, and exposes each column as a typed
 * property over that row. The constructor defines twelve typed columns and then appends a blank
 * row. Every property getter casts Rows[0][column], and every setter assigns into the same cell.
 * The blank row starts with DBNull in each column, so reading a property before it has been set
 * throws InvalidCastException; callers must fill each field before reading it.
 */
using System;
using System.Data;
using TELTATRO.LiveHelpCommonKit;

namespace TELTATRO.LiveHelpServerKit
{
    public class CommentData : DataTable
    {
        #region Constructors
        /// <summary>
        /// Column names here must match the string keys used by the properties below; a mismatch
        /// shows up only at access time, as an ArgumentException from the row indexer.
        /// </summary>
        public CommentData()
        {
            Columns.Add("CommentID", typeof(Guid));
            Columns.Add("ParentCommentID", typeof(Guid));
            Columns.Add("Version", typeof(string));
            Columns.Add("TopicID", typeof(int));
            Columns.Add("UserGuid", typeof(Guid));
            Columns.Add("Username", typeof(string));
            Columns.Add("Subject", typeof(string));
            Columns.Add("Comment", typeof(string));
            Columns.Add("Timestamp", typeof(DateTime));
            Columns.Add("Status", typeof(CommentStatus));
            Columns.Add("Reviewer", typeof(string));
            Columns.Add("AcceptTimestamp", typeof(DateTime));
            // Every property indexes Rows[0], so this row must exist and stay first; clearing or
            // removing rows makes each accessor throw.
            this.Rows.Add();
        }
        #endregion
        public Guid CommentID
        {
            get { return (Guid)this.Rows[0]["CommentID"]; }
            set { this.Rows[0]["CommentID"] = value; }
        }
        public Guid ParentCommentID
        {
            get { return (Guid)this.Rows[0]["ParentCommentID"]; }
            set { this.Rows[0]["ParentCommentID"] = value; }
        }
        public string Version
        {
            get { return (string)this.Rows[0]["Version"]; }
            set { this.Rows[0]["Version"] = value; }
        }
        public int TopicID
        {
            get { return (int)this.Rows[0]["TopicID"]; }
            set { this.Rows[0]["TopicID"] = value; }
        }
        public Guid UserGuid
        {
            get { return (Guid)this.Rows[0]["UserGuid"]; }
            set { this.Rows[0]["UserGuid"] = value; }
        }
        public string Username
        {
            get { return (string)this.Rows[0]["Username"]; }
            set { this.Rows[0]["Username"] = value; }
        }
        public string Subject
        {
            get { return (string)this.Rows[0]["Subject"]; }
            set { this.Rows[0]["Subject"] = value; }
        }
        public string Comment
        {
            get { return (string)this.Rows[0]["Comment"]; }
            set { this.Rows[0]["Comment"] = value; }
        }
        public DateTime Timestamp
        {
            get { return (DateTime)this.Rows[0]["Timestamp"]; }
            set { this.Rows[0]["Timestamp"] = value; }
        }
        /// <summary>
        /// Stored in a column typed as the CommentStatus enum, so the getter unboxes directly to
        /// that enum.
        /// </summary>
        public CommentStatus Status
        {
            get { return (CommentStatus)this.Rows[0]["Status"]; }
            set { this.Rows[0]["Status"] = value; }
        }
        public string Reviewer
        {
            get { return (string)this.Rows[0]["Reviewer"]; }
            set { this.Rows[0]["Reviewer"] = value; }
        }
        public DateTime AcceptTimestamp
        {
            get { return (DateTime)this.Rows[0]["AcceptTimestamp"]; }
            set { this.Rows[0]["AcceptTimestamp"] = value; }
        }
    }
}
