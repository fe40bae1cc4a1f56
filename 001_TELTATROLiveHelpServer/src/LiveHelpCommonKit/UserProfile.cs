/*
 * Keeps a profile's values in one string dictionary, where fixed column names and custom fields
 * live side by side. The smColumns list decides which keys are which. ToXml writes only the custom
 * keys back as Fields XML, and GetDataTable turns the column keys present into typed columns of a
 * single row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace TELTATRO.LiveHelpCommonKit
{
    /// <summary>
    /// A help-system user profile: the UserProfile columns and the custom fields (first name, country ...)
    /// that are stored as XML in the Fields column.
    /// </summary>
    public class UserProfile
    {
        /// <summary>
        /// Suffixes matter: names ending in "Guid" or "Notification" get typed columns in
        /// GetDataTable.
        /// </summary>
        private static readonly string[] smColumns = { "Guid", "PendingGuid", "SecretGuid", "Timestamp", "Status",
            "Username", "EmailAddress", "PendingEmailAddress", "UILanguageOrder", "CommentReplyNotification",
            "CommentSameTopicNotification", "CommentSameHelpSystemNotification" };

        private Dictionary<string, string> mItems = new Dictionary<string, string>();

        /// <summary>Creates a profile, optionally from its fields XML.</summary>
        public UserProfile(string fieldsXml)
        {
            // Null or empty text gives an empty profile; malformed XML makes LoadXml throw.
            if (!string.IsNullOrEmpty(fieldsXml))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fieldsXml);
                Load(doc);
            }
        }

        public Dictionary<string, string> Items { get { return mItems; } }

        public string GetItem(string name)
        {
            string value;
            return mItems.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Loads the custom fields: &lt;Fields&gt;&lt;Field Name="FirstName"&gt;...&lt;/Field&gt;&lt;/Fields&gt;.</summary>
        public void Load(XmlDocument doc)
        {
            // Only direct Field children count; a repeated Name overwrites the earlier value, and
            // existing items are never cleared.
            foreach (XmlElement field in doc.DocumentElement.SelectNodes("Field"))
            {
                mItems[field.GetAttribute("Name")] = field.InnerText;
            }
        }

        /// <summary>The custom fields as XML.</summary>
        public XmlNode ToXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Fields"));
            foreach (KeyValuePair<string, string> item in mItems)
            {
                // Example: {"Username":"x","Country":"NZ"} yields <Fields><Field
                // Name="Country">NZ</Field></Fields>.
                if (Array.IndexOf(smColumns, item.Key) < 0 && item.Value != null)
                {
                    XmlElement field = doc.CreateElement("Field");
                    field.SetAttribute("Name", item.Key);
                    field.InnerText = item.Value;
                    doc.DocumentElement.AppendChild(field);
                }
            }
            return doc.DocumentElement;
        }

        /// <summary>One row with a typed column per UserProfile column present, plus Fields.</summary>
        public DataTable GetDataTable()
        {
            DataTable table = new DataTable("UserProfile");
            DataRow row = table.NewRow();
            foreach (string column in smColumns)
            {
                string value = GetItem(column);
                // Absent keys add no column, so the table's schema depends on which keys are
                // present.
                if (value == null)
                {
                    continue;
                }
                object typed = value;
                if (column.EndsWith("Guid"))
                {
                    // Covers Guid, PendingGuid and SecretGuid; text that is not a GUID throws
                    // FormatException.
                    typed = new Guid(value);
                }
                else if (column == "Timestamp")
                {
                    // Parsed with the current culture.
                    typed = DateTime.Parse(value);
                }
                else if (column == "Status")
                {
                    typed = int.Parse(value);
                }
                else if (column.EndsWith("Notification"))
                {
                    // Accepts only "True" or "False" in any case; other text throws.
                    typed = bool.Parse(value);
                }
                // Username, EmailAddress, PendingEmailAddress and UILanguageOrder stay strings.
                table.Columns.Add(column, typed.GetType());
                row[column] = typed;
            }
            table.Columns.Add("Fields", typeof(string));
            // Always present; with no custom fields it holds "<Fields />".
            row["Fields"] = ToXml().OuterXml;
            table.Rows.Add(row);
            return table;
        }
    }
}
