/*
 * Builds an HTML-style report by appending headings, paragraphs and a table to the InnerXml of a
 * caller-supplied body node, with one section per private Set method. Each section method returns
 * at once when its show flags are off. Otherwise it fetches an XmlDocument through
 * GetOSStatistics, GetRegisteredUsers or GetComments for the given key and date range, and counts
 * or reads the matching descendant elements. AddTableStyle puts a style element into a head node;
 * its CSS classes are the ones the operating-system table writes on its cells. The file also
 * declares the controller's enums and two plain data classes for activity records.
 */
using System;
using System.Collections.Generic;

using System.Net.NetworkInformation;
using System.Web;
using System.Web.Security;
using System.Text;
using System.Xml;

using System.Linq;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LicensingKit;
using TELTATRO.IndexingQueryKit;
using TELTATRO.IndexingKit;
using TELTATRO.XmlKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LicensingKeyKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.LiveHelpKeyGeneratorKit;

namespace TELTATRO.LiveHelpServerKit
{
    public partial class LiveHelpServerController : Controller
    {
        /// <summary>
        /// Private to the controller; with no explicit values the members number 0 to 4 in declared
        /// order.
        /// </summary>
        private enum NotificationType
        {
            SearchNoResults,
            TopicRated,
            CommentSubmitted,
            CommentStatusChanged,
            CshCall
        }

        /// <summary>
        /// Only one member, so Open is the default value 0.
        /// </summary>
        public enum TopicEventType
        {
            Open
        }

        /// <summary>
        /// HelpSystem is 0 and CSH is 1 by declared order.
        /// </summary>
        public enum SearchType
        {
            HelpSystem,
            CSH
        }

        /// <summary>
        /// Explicit values keep the stored numbers fixed even if the members are reordered.
        /// </summary>
        public enum Gender
        {
            Default = 0,
            Female = 1,
            Male = 2
        }

        #region "Private Methods"

        /// <summary>
        /// Sets the top OS's.
        /// </summary>
        private void SetManifestOperatingSystems(XmlNode body,
                                                string liveHelpKey,
                                                bool showTopOS,
                                                int topOSCount,
                                                DateTime? fromDateTime,
                                                DateTime? toDateTime)
        {
            // Returning here leaves body untouched, with no heading and no closing rule.
            if (!showTopOS) return;

            XmlDocument osDoc = GetOSStatistics(liveHelpKey, fromDateTime, toDateTime);

            // Each OSStat element becomes a name and count pair; a missing attribute falls back to
            // an empty name or a count of 0.
            XmlNodeList osNodes = osDoc.DocumentElement.LookupDecendants("OSStat");
            List<KeyValuePair<string, int>> osList = new List<KeyValuePair<string, int>>();

            foreach (XmlNode osNode in osNodes)
            {
                string osName = osNode.GetAttributeString("OperatingSystem", string.Empty);
                int osCount = osNode.GetAttributeInt("ViewCount", 0);
                osList.Add(new KeyValuePair<string, int>(osName, osCount));
            }

            // The heading is written before the empty check, so an enabled section always shows
            // its title.
            XmlNodeCreator h3Node = new XmlNodeCreator("h3");
            h3Node.Node.InnerText = "Operating Systems";
            // Appending through InnerXml serializes and reparses the whole body each time, so
            // every fragment must be well-formed XML or the setter throws an XmlException.
            body.InnerXml += h3Node.OuterXml;

            if (osList.Count > 0)
            {
                h3Node = new XmlNodeCreator("p");
                h3Node.AppendInnerXml(String.Format("<b>Top {0} Operating Systems</b>", topOSCount));
                body.InnerXml += h3Node.OuterXml;

                // OrderByDescending is a stable sort, so tied counts keep their XML order. Take
                // returns every item when the count exceeds the list and none when it is zero or
                // negative. The query is deferred and runs again each time it is enumerated,
                // including the Last call inside the loop below.
                IEnumerable<KeyValuePair<string, int>> topOperatingSystems = osList.OrderByDescending(os => os.Value).Take(topOSCount);

                // The class and the 0 cellspacing tie the table to the .TableStyle-Rows rules
                // added by AddTableStyle.
                XmlNodeCreator tableNode = new XmlNodeCreator("table");
                tableNode.SetAttribute("style", "width: 400px;caption-side: top;");
                tableNode.SetAttribute("class", "TableStyle-Rows");
                tableNode.SetAttribute("cellspacing", 0);

                StringBuilder mhtml = new StringBuilder();

                // Both columns use the Column1 class; the first takes 75% of the 400px table
                // width.
                mhtml.Append("<col style=\"width: 75%;\" class=\"Column-Column1\"/> ");
                mhtml.Append("<col class=\"Column-Column1\" />");

                mhtml.Append("<thead >");
                mhtml.Append("<tr class=\"Head-Header1\">");
                // HeadE gives the first header cell right and bottom borders and HeadD gives the
                // second a bottom border only, matching the style block.
                mhtml.AppendFormat("<th align=\"left\" class=\"HeadE-Column1-Header1\">{0}</th>", "Operating System");
                mhtml.AppendFormat("<th align=\"left\" class=\"HeadD-Column1-Header1\">{0}</th>", "View Count");
                mhtml.Append("</tr>");
                mhtml.Append("</thead>");

                mhtml.Append("<tbody>");

                // Rows alternate starting with Body1, which the style block shades #f5f5f5, and
                // then Body2, which is unshaded.
                bool oddRow = false;

                foreach (KeyValuePair<string, int> operatingSystem in topOperatingSystems)
                {
                    // The last row is found by comparing names, so every row whose name equals the
                    // final row's name takes the last-row classes.
                    bool isLast = operatingSystem.Key == topOperatingSystems.Last().Key;

                    // Placeholder {2} picks the shading, {3} the first cell's letter and {4} the
                    // second's. Non-last rows get BodyE (bottom and right border) and BodyD
                    // (bottom border). The last row gets BodyB (right border only) and BodyA
                    // (none), leaving the table's own border to close the bottom. For three rows
                    // the result is 1/E/D, 2/E/D, 1/B/A. The name is inserted unescaped, so it
                    // must be XML-safe for the InnerXml assignment to succeed.
                    mhtml.AppendFormat("<tr class=\"Body-Body{2}\"><td class=\"Body{3}-Column1-Body{2}\">{0}</td><td class=\"Body{4}-Column1-Body{2}\">{1}</td></tr>", operatingSystem.Key, operatingSystem.Value, oddRow ? "2" : "1", isLast ? "B" : "E", isLast ? "A" : "D");
                    oddRow = !oddRow;
                }

                mhtml.Append("</tbody>");

                tableNode.AppendInnerXml(mhtml.ToString());
                body.InnerXml += tableNode.OuterXml;
            }
            else
            {
                // An enabled section with no OSStat data still gets its heading plus this message.
                XmlNodeCreator pNode = new XmlNodeCreator("p");
                pNode.Node.InnerText = "No Operating System data found";
                body.InnerXml += pNode.OuterXml;
            }

            // The break and rule follow both branches and close the section.
            body.InnerXml += "<br /><hr />";
        }

        /// <summary>
        /// Sets the registered users count.
        /// </summary>
        private void SetManifestRegisteredUsers(XmlNode body,
                                                string liveHelpKey,
                                                bool showActiveUsers,
                                                DateTime? fromDateTime,
                                                DateTime? toDateTime)
        {
            // With the flag off, nothing is fetched and nothing is written.
            if (!showActiveUsers) return;

            XmlNodeCreator h3Node = new XmlNodeCreator("h3");
            h3Node.Node.InnerText = "Active Users";
            body.InnerXml += h3Node.OuterXml;

            XmlDocument doc = GetRegisteredUsers(liveHelpKey, fromDateTime, toDateTime);
            // The reported figure is simply the number of User descendants in the returned
            // document.
            XmlNodeList userNodes = doc.DocumentElement.LookupDecendants("User");

            h3Node = new XmlNodeCreator("p");
            h3Node.AppendInnerXml(String.Format("{0}: {1}", "Total Active Users", userNodes.Count));
            body.InnerXml += h3Node.OuterXml;
        }

        /// <summary>
        /// Sets the comment counts.
        /// </summary>
        private void SetManifestComments(XmlNode body,
                                        string liveHelpKey,
                                        bool showTotalCommentCount,
                                        bool showAcceptedComments,
                                        bool showHiddenComments,
                                        bool showPendingComments,
                                        DateTime? fromDateTime,
                                        DateTime? toDateTime)
        {
            // The section is skipped only when all four flags are off; any single flag produces
            // the heading.
            if (!showTotalCommentCount && !showAcceptedComments && !showHiddenComments && !showPendingComments) return;

            XmlNodeCreator h3Node = new XmlNodeCreator("h3");
            h3Node.Node.InnerText = "Comments";
            body.InnerXml += h3Node.OuterXml;

            // One paragraph collects every enabled count as a separate line.
            h3Node = new XmlNodeCreator("p");

            if (showTotalCommentCount)
            {
                // Each enabled count makes its own GetComments call, so enabling all four makes
                // four fetches. The total passes null in the status position, while the other
                // three pass a CommentStatus value.
                XmlDocument doc = GetComments(liveHelpKey, null, fromDateTime, toDateTime);
                XmlNodeList commentNodes = doc.DocumentElement.LookupDecendants("Comment");

                // Lines end with a break so the next enabled count starts on a new line.
                h3Node.AppendInnerXml(String.Format("{0}: {1} <br />", "Total Comments", commentNodes.Count));
            }

            if (showAcceptedComments)
            {
                XmlDocument doc = GetComments(liveHelpKey, CommentStatus.Accepted, fromDateTime, toDateTime);
                XmlNodeList commentNodes = doc.DocumentElement.LookupDecendants("Comment");

                h3Node.AppendInnerXml(String.Format("{0}: {1} <br />", "Accepted Comments", commentNodes.Count));
            }

            if (showHiddenComments)
            {
                XmlDocument doc = GetComments(liveHelpKey, CommentStatus.Hidden, fromDateTime, toDateTime);
                XmlNodeList commentNodes = doc.DocumentElement.LookupDecendants("Comment");

                h3Node.AppendInnerXml(String.Format("{0}: {1} <br />", "Hidden Comments", commentNodes.Count));
            }

            if (showPendingComments)
            {
                XmlDocument doc = GetComments(liveHelpKey, CommentStatus.Pending, fromDateTime, toDateTime);
                XmlNodeList commentNodes = doc.DocumentElement.LookupDecendants("Comment");

                // This line is always last when present, so it has no trailing break.
                h3Node.AppendInnerXml(String.Format("{0}: {1}", "Comments Pending Review", commentNodes.Count));
            }

            // Unlike the operating-system section, this one ends with a rule but no break.
            body.InnerXml += h3Node.OuterXml;

            body.InnerXml += "<hr />";
        }




        /// <summary>
        /// Creates the style element through doc and appends it to headNode, so headNode must
        /// belong to doc or AppendChild throws. Each call adds another style element. The class
        /// names here must stay in step with those written by SetManifestOperatingSystems.
        /// </summary>
        private void AddTableStyle(XmlDocument doc, XmlNode headNode)
        {
            XmlNode styleNode = doc.CreateElement("style");
            styleNode.SetAttribute("type", "text/css");

            // Set as InnerText, so the CSS is stored as text and is not parsed as markup. The mc
            // blocks name the table parts (Rows, Column1, Header1, Body1, Body2, Footer1). The
            // class rules map the letter-coded cells to borders: Head and Foot cells use
            // white-on-gray and gray fills, Body1 cells are shaded #f5f5f5, and Body2 cells carry
            // only borders.
            styleNode.InnerText = @"mcTableStyle
			{
			name: Rows;
			border-collapse: collapse;
			border-left-style: solid;
			border-left-width: 1px;
			border-left-color: #000000;
			border-right-style: solid;
			border-right-width: 1px;
			border-right-color: #000000;
			border-top-style: solid;
			border-top-width: 1px;
			border-top-color: #000000;
			border-bottom-style: solid;
			border-bottom-width: 1px;
			border-bottom-color: #000000;
			max-id: 4;
			}

			mcTableColumnStyle
			{
			span: 1;
			separator-style: solid;
			separator-width: 1px;
			separator-color: #000000;
			name: Column1;
			id: 0;
			}

			mcTableHeadStyle
			{
			span: 1;
			separator-style: solid;
			separator-width: 2px;
			separator-color: #000000;
			background-color: #696969;
			color: #ffffff;
			name: Header1;
			id: 3;
			}

			mcTableBodyStyle
			{
			span: 1;
			separator-style: solid;
			separator-width: 1px;
			separator-color: #000000;
			background-color: #f5f5f5;
			name: Body1;
			id: 1;
			}

			mcTableBodyStyle
			{
			span: 1;
			separator-style: solid;
			separator-width: 1px;
			separator-color: #000000;
			name: Body2;
			id: 2;
			}

			mcTableFootStyle
			{
			span: 1;
			separator-style: solid;
			separator-width: 2px;
			separator-color: #000000;
			background-color: #c0c0c0;
			name: Footer1;
			id: 4;
			}


			/* Cell Styles: */
 
			.TableStyle-Rows
			{
			border-collapse: collapse;
			border-left-style: solid;
			border-left-color: #000000;
			border-left-width: 1px;
			border-right-style: solid;
			border-right-color: #000000;
			border-right-width: 1px;
			border-top-style: solid;
			border-top-color: #000000;
			border-top-width: 1px;
			border-bottom-style: solid;
			border-bottom-color: #000000;
			border-bottom-width: 1px;
			border-spacing: 0px 0px;
			}

			.TableStyle-Rows .Column-Column1
			{
	
			}

			.TableStyle-Rows .Head-Header1
			{
	
			}

			.TableStyle-Rows .HeadI-Column1-Header1
			{
			color: #ffffff;
			background-color: #696969;
			}

			.TableStyle-Rows .HeadI-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .HeadE-Column1-Header1
			{
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			color: #ffffff;
			background-color: #696969;
			border-bottom-width: 2px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			}

			.TableStyle-Rows .HeadE-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .HeadF-Column1-Header1
			{
			color: #ffffff;
			background-color: #696969;
			border-bottom-width: 2px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			}

			.TableStyle-Rows .HeadF-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .HeadH-Column1-Header1
			{
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			color: #ffffff;
			background-color: #696969;
			}

			.TableStyle-Rows .HeadH-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .HeadD-Column1-Header1
			{
			color: #ffffff;
			background-color: #696969;
			border-bottom-width: 2px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			}

			.TableStyle-Rows .HeadD-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .HeadC-Column1-Header1
			{
			color: #ffffff;
			background-color: #696969;
			}

			.TableStyle-Rows .HeadC-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .HeadB-Column1-Header1
			{
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			color: #ffffff;
			background-color: #696969;
			}

			.TableStyle-Rows .HeadB-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .HeadA-Column1-Header1
			{
			color: #ffffff;
			background-color: #696969;
			}

			.TableStyle-Rows .HeadA-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .HeadG-Column1-Header1
			{
			color: #ffffff;
			background-color: #696969;
			}

			.TableStyle-Rows .HeadG-Column1-Header1 p
			{
			color: #ffffff;
			}

			.TableStyle-Rows .Foot-Footer1
			{
	
			}

			.TableStyle-Rows .FootI-Column1-Footer1
			{
			background-color: #c0c0c0;
			}

			.TableStyle-Rows .FootI-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .FootE-Column1-Footer1
			{
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			background-color: #c0c0c0;
			border-top-width: 2px;
			border-top-color: #000000;
			border-top-style: solid;
			}

			.TableStyle-Rows .FootE-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .FootF-Column1-Footer1
			{
			background-color: #c0c0c0;
			border-top-width: 2px;
			border-top-color: #000000;
			border-top-style: solid;
			}

			.TableStyle-Rows .FootF-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .FootH-Column1-Footer1
			{
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			background-color: #c0c0c0;
			}

			.TableStyle-Rows .FootH-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .FootD-Column1-Footer1
			{
			background-color: #c0c0c0;
			border-top-width: 2px;
			border-top-color: #000000;
			border-top-style: solid;
			}

			.TableStyle-Rows .FootD-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .FootC-Column1-Footer1
			{
			background-color: #c0c0c0;
			}

			.TableStyle-Rows .FootC-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .FootB-Column1-Footer1
			{
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			background-color: #c0c0c0;
			}

			.TableStyle-Rows .FootB-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .FootA-Column1-Footer1
			{
			background-color: #c0c0c0;
			}

			.TableStyle-Rows .FootA-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .FootG-Column1-Footer1
			{
			background-color: #c0c0c0;
			}

			.TableStyle-Rows .FootG-Column1-Footer1 p
			{
	
			}

			.TableStyle-Rows .Body-Body1
			{
	
			}

			.TableStyle-Rows .BodyI-Column1-Body1
			{
			background-color: #f5f5f5;
			}

			.TableStyle-Rows .BodyI-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .BodyE-Column1-Body1
			{
			background-color: #f5f5f5;
			border-bottom-width: 1px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			}

			.TableStyle-Rows .BodyE-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .BodyF-Column1-Body1
			{
			background-color: #f5f5f5;
			border-bottom-width: 1px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			}

			.TableStyle-Rows .BodyF-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .BodyH-Column1-Body1
			{
			background-color: #f5f5f5;
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			}

			.TableStyle-Rows .BodyH-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .BodyD-Column1-Body1
			{
			background-color: #f5f5f5;
			border-bottom-width: 1px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			}

			.TableStyle-Rows .BodyD-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .BodyC-Column1-Body1
			{
			background-color: #f5f5f5;
			}

			.TableStyle-Rows .BodyC-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .BodyB-Column1-Body1
			{
			background-color: #f5f5f5;
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			}

			.TableStyle-Rows .BodyB-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .BodyA-Column1-Body1
			{
			background-color: #f5f5f5;
			}

			.TableStyle-Rows .BodyA-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .BodyG-Column1-Body1
			{
			background-color: #f5f5f5;
			}

			.TableStyle-Rows .BodyG-Column1-Body1 p
			{
	
			}

			.TableStyle-Rows .Body-Body2
			{
	
			}

			.TableStyle-Rows .BodyI-Column1-Body2
			{
	
			}

			.TableStyle-Rows .BodyI-Column1-Body2 p
			{
	
			}

			.TableStyle-Rows .BodyE-Column1-Body2
			{
			border-bottom-width: 1px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			}

			.TableStyle-Rows .BodyE-Column1-Body2 p
			{
	
			}

			.TableStyle-Rows .BodyF-Column1-Body2
			{
			border-bottom-width: 1px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			}

			.TableStyle-Rows .BodyF-Column1-Body2 p
			{
	
			}

			.TableStyle-Rows .BodyH-Column1-Body2
			{
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			}

			.TableStyle-Rows .BodyH-Column1-Body2 p
			{
	
			}

			.TableStyle-Rows .BodyD-Column1-Body2
			{
			border-bottom-width: 1px;
			border-bottom-color: #000000;
			border-bottom-style: solid;
			}

			.TableStyle-Rows .BodyD-Column1-Body2 p
			{
	
			}

			.TableStyle-Rows .BodyC-Column1-Body2
			{
	
			}

			.TableStyle-Rows .BodyC-Column1-Body2 p
			{
	
			}

			.TableStyle-Rows .BodyB-Column1-Body2
			{
			border-right-width: 1px;
			border-right-color: #000000;
			border-right-style: solid;
			}

			.TableStyle-Rows .BodyB-Column1-Body2 p
			{
	
			}

			.TableStyle-Rows .BodyA-Column1-Body2
			{
	
			}

			.TableStyle-Rows .BodyA-Column1-Body2 p
			{
	
			}

			.TableStyle-Rows .BodyG-Column1-Body2
			{
	
			}

			.TableStyle-Rows .BodyG-Column1-Body2 p
			{
	
			}";

            // Nothing else is done with headNode; placement among its existing children is simply
            // at the end.
            headNode.AppendChild(styleNode);
        }

        #endregion
    }

    /// <summary>
    /// A container for activity records and a record count.
    /// </summary>
    public class PulseActivitySet
    {
        public PulseActivitySet()
        {
            // Starting with an empty list means Activities is not null unless a caller assigns
            // null.
            Activities = new List<PulseActivity>();
        }

        public List<PulseActivity> Activities { get; set; }
        /// <summary>
        /// Set independently of Activities, so it can differ from Activities.Count, for instance
        /// when the list holds one page of a larger total.
        /// </summary>
        public int TotalRecords { get; set; }
    }

    /// <summary>
    /// A plain property bag with no logic; every member defaults to null, an empty Guid, false,
    /// zero or DateTime.MinValue until assigned.
    /// </summary>
    public class PulseActivity
    {
        public string CreatedByDisplayName { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid FeedId { get; set; }
        public string FeedName { get; set; }
        public string FeedUrl { get; set; }
        public Guid Id { get; set; }
        public bool Deleted { get; set; }
        public DateTime PostedUtc { get; set; }
        public int Sequence { get; set; }
        public string Text { get; set; }
        public Guid ToFeedFilterId { get; set; }
    }
}
