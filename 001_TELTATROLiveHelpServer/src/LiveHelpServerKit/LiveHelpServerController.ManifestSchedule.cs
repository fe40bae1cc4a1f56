/*
 * Decides whether a scheduled task is due today, and builds the HTML sections of an emailed
 * manifest by appending markup to an XmlNode body. IsTaskDue reads a trigger serialized inside the
 * task node, plus its LastRunDate attribute, and dispatches on the trigger's type to the month,
 * weekday and nth-occurrence helpers, which each read the local clock. Each SetManifest method
 * returns without output when its flags are all off. Otherwise it fetches an XmlDocument, gathers
 * label/count pairs, sorts them descending, takes the top N into a striped table, and closes with
 * a rule. Sections appear in the body in the order the caller invokes these methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.TaskSchedulerKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LiveHelpServerKit
{
	/// <summary>
	/// A controller class that allows for remote administration of a LiveHelpServer installation.
	/// </summary>
	public partial class LiveHelpServerController : TELTATRO.CoreKit.Controller
	{
		/// <summary>
		/// Evaluates a trigger to determine if a task is due to be run.
		/// </summary>
		/// <param name="task">The task node to evaluate.</param>
		/// <returns>TRUE if due; otherwise FALSE.</returns>
		private Boolean IsTaskDue(XmlNode task)
		{
			// The trigger is stored as the task node's child markup, so the whole InnerXml is
			// handed to the deserializer.
			var trigger = TaskSchedulerKit.StartableTrigger.Deserialize(task.InnerXml);
            DateTime? lastRun = null;
            // An absent or empty LastRunDate means the task has never run, which leaves lastRun
            // null for every branch below.
            String lastRunString = XmlKit.XmlNodeWrapper.GetAttributeString(task, "LastRunDate", String.Empty);
            if (!String.IsNullOrEmpty(lastRunString))
            {
                // DateTime.Parse uses the current culture and throws FormatException on text it
                // cannot read, so the stored date must be in a parseable form.
                lastRun = DateTime.Parse(lastRunString);
                // Whatever the trigger type, a task that already ran on today's calendar date is
                // not due again, which caps every schedule at one run per day.
                if (lastRun.Value.Date == DateTime.Today)
                {
                    return false;
                }
            }
            if (trigger is TaskSchedulerKit.DailyTrigger)
            {
                var dailyTrigger = (trigger as TaskSchedulerKit.DailyTrigger);
                // A never-run task, or one with an interval of 1, is due at once: the same-day
                // guard above has already ruled out a second run today.
                if (!lastRun.HasValue || dailyTrigger.DaysInterval == 1)
                {
                    return true;
                }
                else
                {
                    var today = DateTime.Now;
                    // The span includes the time of day. Example: last run at 09:00 on the 1st
                    // with interval 2 gives 1.96 days at 08:00 on the 3rd (not due), and 2.0 days
                    // from 09:00 (due).
                    var span = today.Subtract(lastRun.Value);
                    return span.TotalDays >= dailyTrigger.DaysInterval;
                }
            }
            else if (trigger is TaskSchedulerKit.WeeklyTrigger)
            {
                var weeklyTrigger = (trigger as TaskSchedulerKit.WeeklyTrigger);
                var today = DateTime.Now;
                // A weekly trigger is only considered on one of its selected weekdays; on any
                // other day control falls through to the final false.
                bool dayValid = IsTriggerForToday(weeklyTrigger.WeekDays);
                if(dayValid)
                {
                    if(lastRun == null)
                    {
                        return true;
                    }
                    // whole weeks between the Sundays that start the two weeks: every selected day of a due week runs
                    TimeSpan span = today.Date.AddDays(-(int)today.DayOfWeek).Subtract(lastRun.Value.Date.AddDays(-(int)lastRun.Value.DayOfWeek));
                    // Example: last run on a Wednesday and today is the following Monday. The
                    // week-start Sundays are 7 days apart, so interval 1 is due and interval 2 is
                    // not. A span of 0 lets a second selected day in the same week run.
                    return span.TotalDays == 0 || span.TotalDays >= weeklyTrigger.WeeksInterval * 7;
                }
            }
            else if (trigger is TaskSchedulerKit.MonthlyDOWTrigger)
            {
                var monthlyDOWTrigger = (trigger as TaskSchedulerKit.MonthlyDOWTrigger);
                // Both the month mask and the weekday mask must include today; otherwise control
                // falls through to the final false.
                if (IsTriggerForThisMonth(monthlyDOWTrigger.Months) && IsTriggerForToday(monthlyDOWTrigger.WeekDays))
                {
                    // WhichWeeks is compared as a number against the four named WhichWeek values;
                    // any other value takes the last-occurrence branch.
                    ushort whichWeek  = (ushort)monthlyDOWTrigger.WhichWeeks;
                    // Lists every date in this month that falls on today's weekday. Example: in a
                    // month starting on a Tuesday, a Tuesday gives the 1st, 8th, 15th, 22nd and
                    // 29th, so FirstWeek matches only on the 1st.
                    List<DateTime> dates = GetDatesFromMonth(DateTime.Now, DateTime.Now.DayOfWeek);
                    if(whichWeek == (ushort)TELTATRO.TaskSchedulerKit.WhichWeek.FirstWeek)
                    {
                        if(dates.Count > 0)
                        {
                            DateTime firstDate = dates.ToArray()[0];
                            return firstDate.Day == DateTime.Now.Day;
                        }
                    }
                    else if (whichWeek == (ushort)TELTATRO.TaskSchedulerKit.WhichWeek.SecondWeek)
                    {
                        // Each index check guards a month with too few occurrences; when it fails,
                        // the method ends at the final false.
                        if (dates.Count > 1)
                        {
                            DateTime firstDate = dates.ToArray()[1];
                            return firstDate.Day == DateTime.Now.Day;
                        }
                    }
                    else if (whichWeek == (ushort)TELTATRO.TaskSchedulerKit.WhichWeek.ThirdWeek)
                    {
                        if (dates.Count > 2)
                        {
                            DateTime firstDate = dates.ToArray()[2];
                            return firstDate.Day == DateTime.Now.Day;
                        }
                    }
                    else if (whichWeek == (ushort)TELTATRO.TaskSchedulerKit.WhichWeek.FourthWeek)
                    {
                        if (dates.Count > 3)
                        {
                            DateTime firstDate = dates.ToArray()[3];
                            return firstDate.Day == DateTime.Now.Day;
                        }
                    }
                    else
                    {
                        // The last entry of the ascending list is the month's final occurrence of
                        // today's weekday, whether that is the fourth or the fifth.
                        if(dates.ToArray().Length > 0)
                        {
                            DateTime firstDate = dates.ToArray()[dates.ToArray().Length -1];
                            return firstDate.Day == DateTime.Now.Day;
                        }
                    }
                }
            }
            else if (trigger is TaskSchedulerKit.MonthlyTrigger)
            {
                var monthlyDayTrigger = (trigger as TaskSchedulerKit.MonthlyTrigger);
                var today = DateTime.Now;
                if(IsTriggerForThisMonth(monthlyDayTrigger.Months))
                {
                    // Due when today's day number appears in Days. Example: Days {1, 15} matches
                    // on the 1st and the 15th of each selected month. LastRunDate only matters
                    // here through the same-day guard.
                    return Array.IndexOf(monthlyDayTrigger.Days, today.Day) != -1;
                }
            }
			// Reached by trigger types not handled above, and by every branch whose conditions did
			// not all match.
			return false;
		}

        #region Helper Methods
        /// <summary>
        /// Determines if the given weekdays matches the current day of the week
        /// </summary>
        /// <param name="days">The trigger weekday set.</param>
        /// <returns>True if the given weekday(s) match the current day of the week.</returns>
        private Boolean IsTriggerForToday(TaskSchedulerKit.DaysOfTheWeek days)
        {
            // Reads the local clock on each call, so the result reflects the weekday at the moment
            // of the call, not at the moment the caller read DateTime.Now.
            DateTime today = DateTime.Now;
            // Each check needs the weekday's bit set in the mask and today to be that weekday; the
            // first match returns, and an empty mask returns false.
            if ((days & DaysOfTheWeek.Monday) == DaysOfTheWeek.Monday && today.DayOfWeek == DayOfWeek.Monday)
            {
                return true;
            }
            if ((days & DaysOfTheWeek.Tuesday) == DaysOfTheWeek.Tuesday && today.DayOfWeek == DayOfWeek.Tuesday)
            {
                return true;
            }
            if ((days & DaysOfTheWeek.Wednesday) == DaysOfTheWeek.Wednesday && today.DayOfWeek == DayOfWeek.Wednesday)
            {
                return true;
            }
            if ((days & DaysOfTheWeek.Thursday) == DaysOfTheWeek.Thursday && today.DayOfWeek == DayOfWeek.Thursday)
            {
                return true;
            }
            if ((days & DaysOfTheWeek.Friday) == DaysOfTheWeek.Friday && today.DayOfWeek == DayOfWeek.Friday)
            {
                return true;
            }
            if ((days & DaysOfTheWeek.Saturday) == DaysOfTheWeek.Saturday && today.DayOfWeek == DayOfWeek.Saturday)
            {
                return true;
            }
            if ((days & DaysOfTheWeek.Sunday) == DaysOfTheWeek.Sunday && today.DayOfWeek == DayOfWeek.Sunday)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the month mask has the bit for the current local month set; each
        /// month's bit is paired with its month number 1 to 12, and an empty mask returns false.
        /// </summary>
        private Boolean IsTriggerForThisMonth(TaskSchedulerKit.MonthsOfTheYear months)
        {
            DateTime today = DateTime.Now;
            if ((months & MonthsOfTheYear.January) == MonthsOfTheYear.January && today.Month == 1)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.February) == MonthsOfTheYear.February && today.Month == 2)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.March) == MonthsOfTheYear.March && today.Month == 3)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.April) == MonthsOfTheYear.April && today.Month == 4)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.May) == MonthsOfTheYear.May && today.Month == 5)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.June) == MonthsOfTheYear.June && today.Month == 6)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.July) == MonthsOfTheYear.July && today.Month == 7)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.August) == MonthsOfTheYear.August && today.Month == 8)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.September) == MonthsOfTheYear.September && today.Month == 9)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.October) == MonthsOfTheYear.October && today.Month == 10)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.November) == MonthsOfTheYear.November && today.Month == 11)
            {
                return true;
            }
            if ((months & MonthsOfTheYear.December) == MonthsOfTheYear.December && today.Month == 12)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Lists all the dates
        /// </summary>
        /// <param name="date">The date</param>
        /// <param name="day">The type of day, such as monday</param>
        private List<DateTime> GetDatesFromMonth(DateTime date, DayOfWeek day)
        {
            // Only the year and month of the given date are used; its day is ignored.
            DateTime firstDayOfMonth = new DateTime(date.Year, date.Month, 1);
            // Adding 7 keeps the left side non-negative, because C# % keeps the sign of the
            // dividend. Example: the month starts on a Thursday (4) and we want Monday (1): (1 - 4
            // + 7) % 7 = 3, so the first Monday is the 4th.
            Int32 daysUntilTheDayIWant = ((Int32)day - (Int32)firstDayOfMonth.DayOfWeek + 7) % 7;
            List<DateTime> days = new List<DateTime>();
            DateTime whatDateNext = firstDayOfMonth.AddDays(daysUntilTheDayIWant);
            // The offset is at most 6 and every month has at least 28 days, so the first date
            // always lies in the month. The loop then yields 4 or 5 dates in ascending order.
            do
            {
                days.Add(whatDateNext);
                whatDateNext = whatDateNext.AddDays(7);
            }
            while (whatDateNext.Month == date.Month);
            return days;
        }
        #endregion

        /// <summary>
		/// Adds table and header information to the  XmlNode used to create Daily Email Manifest
		/// </summary>
		/// <param name="body">The target XmlNode.</param>
		/// <param name="liveHelpKey">The LiveHelp license key to use.</param>
		/// <param name="showTotalViews">Whether or not to show the total number of views</param>
		/// <param name="showTopViews">Whether or not to show Top Views</param>
		/// <param name="topViewCount">number of topics listed</param>
		/// <param name="fromDateTime">The start date-time filter.</param>
		/// <param name="toDateTime">The end date-time filter.</param>
        private void SetManifestTopicViews(XmlNode body, String liveHelpKey, bool showTotalViews, bool showTopViews, Int32 topViewCount,
            DateTime? fromDateTime, DateTime? toDateTime)
        {
            // With both flags off the method adds nothing, not even the header or the closing
            // rule.
            if(!showTotalViews && !showTopViews)
            {
                return;
            }
            System.Xml.XmlDocument topics = this.GetTopics(liveHelpKey, fromDateTime, toDateTime);
            XmlNodeList topicsXmlList = topics.DocumentElement.LookupDecendants("Topic");
            Int32 totalViews = 0;

            // ChildNodes.Count only sizes the list's initial capacity; the list grows as topics
            // are added.
            List<KeyValuePair<String, Int32>> topicsList = new List<KeyValuePair<String, Int32>>(topics.ChildNodes.Count);
            foreach (XmlNode node in topicsXmlList)
            {
                var title = node.GetAttributeString("Title");
                var viewCount = node.GetAttributeInt("ViewCount");
                // The total sums every Topic node returned, not just the top rows shown in the
                // table.
                totalViews = totalViews + viewCount;
                topicsList.Add(new KeyValuePair<String, Int32>(title, viewCount));
            }

            var headerCreator = new TELTATRO.XmlKit.XmlNodeCreator("h3");
            headerCreator.Node.InnerText = "Topic Views";
            // Setting InnerXml re-parses the body's whole content, so each appended fragment must
            // be well-formed XML or the assignment throws.
            body.InnerXml += headerCreator.OuterXml;
            if (showTotalViews)
            {
                var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                para.Node.InnerText = String.Format("{0}: {1}", "Total Topic Views", totalViews);
                body.InnerXml += para.OuterXml;
            }
            if (showTopViews && topicsList.Count > 0)
            {
                var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                // The label states the requested count, even when fewer topics exist to fill the
                // table.
                para.AppendInnerXml(String.Format("<b>Top {0} Topic Views</b>", topViewCount));
                body.InnerXml += para.OuterXml;
                // The query is deferred: OrderByDescending is stable, so ties keep source order,
                // and Take with zero or a negative count yields no rows, leaving an empty tbody.
                var topTopicViews = topicsList.OrderByDescending(topicView => topicView.Value).Take(topViewCount);
                XmlKit.XmlNodeCreator table = new XmlKit.XmlNodeCreator("table");
                table.SetAttribute("style",
                    "width: 400px;caption-side: top;");
                table.SetAttribute("class",
                    "TableStyle-Rows");
                table.SetAttribute("cellspacing",
                    0);
                StringBuilder rows = new StringBuilder();
                rows.Append("<col style=\"width: 75%;\" class=\"Column-Column1\"/> ");
                rows.Append("<col class=\"Column-Column1\" />");
                rows.Append("<thead >");
                rows.Append("<tr class=\"Head-Header1\">");
                rows.AppendFormat("<th align=\"left\" class=\"HeadE-Column1-Header1\">{0}</th>", "Topic");
                rows.AppendFormat("<th align=\"left\" class=\"HeadD-Column1-Header1\">{0}</th>", "View Count");
                rows.Append("</tr>");
                rows.Append("</thead>");
                rows.Append("<tbody>");

                // Rows alternate between the Body1 and Body2 classes, starting with Body1.
                Boolean isColor = false;
                foreach (KeyValuePair<String, Int32> topicView in topTopicViews)
                {
                    // A row counts as last when its title equals the title of the final row, and
                    // Last() re-runs the deferred query each time it is called.
                    Boolean lastRow = topicView.Key == topTopicViews.Last().Key;
                    // Placeholder {2} picks the stripe, and {3}/{4} switch the cells to the B/A
                    // classes on the last row. The title is escaped so that characters such as <
                    // or & keep the fragment parseable when it is appended to InnerXml.
                    rows.AppendFormat("<tr class=\"Body-Body{2}\"><td class=\"Body{3}-Column1-Body{2}\">{0}</td><td class=\"Body{4}-Column1-Body{2}\">{1}</td></tr>", new object[] {System.Security.SecurityElement.Escape(topicView.Key), topicView.Value,
                        isColor ? "2" : "1", lastRow ? "B" : "E", lastRow ? "A" : "D" });
                    isColor = !isColor;
                }
                rows.Append("</tbody>");
                table.AppendInnerXml(rows.ToString());
                body.InnerXml += table.OuterXml;

            }
            
            // The fallback message appears only when no total is shown and no table was written; a
            // shown total counts as output, even when it is 0.
            if (!showTotalViews)
            {
                if (!showTopViews || topicsList.Count == 0)
                {
                    var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                    para.Node.InnerText = "No topic view data found";
                    body.InnerXml += para.OuterXml;
                }
            }
            // Every section that passes the opening check ends with a break and a horizontal rule,
            // whether or not it found data.
            body.InnerXml += "<br /><hr />";
        }

        /// <summary>
		/// Adds table and header information to the  XmlNode used to create Daily Email Manifest
		/// </summary>
		/// <param name="body">The target XmlNode.</param>
		/// <param name="liveHelpKey">The LiveHelp license key to use.</param>
        /// <param name="showNoResultSearchTotal">Whether no results searches total should be shows or not</param>
        /// <param name="showNoResultReachTop">Whether or not to top searches that returned no results should be listed</param>
        /// <param name="topNoResultSearchCount">the top number of no result searches to show</param>
        /// <param name="showTopSearches">whether top searches with results should be shown</param>
        /// <param name="topSearchesCount">the number of top searches to show</param>
		/// <param name="fromDateTime">The start date-time filter.</param>
		/// <param name="toDateTime">The end date-time filter.</param>
        private void SetManifestSearches(XmlNode body, String liveHelpKey, Boolean showNoResultSearchTotal, Boolean showNoResultReachTop, Int32 topNoResultSearchCount,
                            Boolean showTopSearches, Int32 topSearchesCount,DateTime? fromDateTime, DateTime? toDateTime)
        {
            // Returns with nothing appended only when all three flags are off.
            if(!showNoResultReachTop && !showNoResultSearchTotal && !showTopSearches)
            {
                return;
            }
            var headerCreator = new TELTATRO.XmlKit.XmlNodeCreator("h3");
            headerCreator.Node.InnerText = "Search Results";
            body.InnerXml += headerCreator.OuterXml;

            // These two flags record whether a table was written; the final fallback message
            // depends on them.
            Boolean noResultsHeaderSet = false;
            Boolean topSearchesHeaderSet = false;
            
            if(showNoResultReachTop || showNoResultSearchTotal)
            {
                // This call passes 0 and the later one passes -1; its results feed only the
                // no-result total and table.
                var noSearchResults = this.GetSearchQueries(liveHelpKey, 0, fromDateTime, toDateTime);
                XmlNodeList searchQueryXmlList = noSearchResults.DocumentElement.LookupDecendants("Query");
                Int32 totalNoResultSearches = 0;
                List<KeyValuePair<String, Int32>> sortedNoResultSearchesList = new List<KeyValuePair<String, Int32>>();
                foreach (XmlNode node in searchQueryXmlList)
                {
                    var title = node.GetAttributeString("Query");
                    var searchCount = node.GetAttributeInt("SearchCount");
                    // Entries with an empty Query attribute are left out of both the list and the
                    // total.
                    if (!String.IsNullOrEmpty(title))
                    {
                        sortedNoResultSearchesList.Add(new KeyValuePair<String, Int32>(title, searchCount));
                        totalNoResultSearches += searchCount;
                    }
                }
                if(showNoResultSearchTotal)
                {
                    var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                    para.AppendInnerXml(String.Format("{0}: {1}", "Searches that produced no results", totalNoResultSearches));
                    body.InnerXml += para.OuterXml;
                }
                
                // The no-results table is written only when it was requested and at least one
                // non-empty query exists.
                if (showNoResultReachTop && sortedNoResultSearchesList.Count > 0)
                {
                    noResultsHeaderSet = true;
                    
                    var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                    para.AppendInnerXml(String.Format("<b>Top {0} searches with no results</b>", topNoResultSearchCount));
                    body.InnerXml += para.OuterXml;

                    var topNoResultSearchs = sortedNoResultSearchesList.OrderByDescending(searchResults => searchResults.Value).Take(topNoResultSearchCount);
                    XmlKit.XmlNodeCreator table = new XmlKit.XmlNodeCreator("table");
                    table.SetAttribute("style",
                        "width: 400px;caption-side: top;");
                    table.SetAttribute("class",
                        "TableStyle-Rows");
                    table.SetAttribute("cellspacing",
                        0);
                    StringBuilder rows = new StringBuilder();

                    rows.Append("<col style=\"width: 75%;\" class=\"Column-Column1\"/> ");
                    rows.Append("<col class=\"Column-Column1\" />");

                    rows.Append("<thead >");
                    rows.Append("<tr class=\"Head-Header1\">");
                    rows.AppendFormat("<th align=\"left\" class=\"HeadE-Column1-Header1\">{0}</th>", "Search Query");
                    rows.AppendFormat("<th align=\"left\" class=\"HeadD-Column1-Header1\">{0}</th>", "Searches");
                    rows.Append("</tr>");
                    rows.Append("</thead>");
                    rows.Append("<tbody>");

                    Boolean isColor = false;
                    foreach (KeyValuePair<String, Int32> noResultSearch in topNoResultSearchs)
                    {
                        Boolean lastRow = noResultSearch.Key == topNoResultSearchs.Last().Key;
                        rows.AppendFormat("<tr class=\"Body-Body{2}\"><td class=\"Body{3}-Column1-Body{2}\">{0}</td><td class=\"Body{4}-Column1-Body{2}\">{1}</td></tr>", new object[] {System.Security.SecurityElement.Escape(noResultSearch.Key), noResultSearch.Value,
                        isColor ? "2" : "1", lastRow ? "B" : "E", lastRow ? "A" : "D" });
                        isColor = !isColor;
                    }
                    rows.Append("</tbody>");
                    table.AppendInnerXml(rows.ToString());
                    body.InnerXml += table.OuterXml;

                    // The extra spacing is added only when a top-searches block may follow the
                    // no-results table.
                    if(showTopSearches)
                    {
                        body.InnerXml += "<br /><br />";
                    }
                }
            }
            
            if(showTopSearches)
            {
                var searchResults = this.GetSearchQueries(liveHelpKey, -1, fromDateTime, toDateTime);
                XmlNodeList searchQueryXmlList = searchResults.DocumentElement.LookupDecendants("Query");
                
                List<KeyValuePair<String, Int32[]>> sortedSearchQueries = new List<KeyValuePair<String, Int32[]>>();
                foreach (XmlNode node in searchQueryXmlList)
                {
                    var title = node.GetAttributeString("Query");
                    var searchCount = node.GetAttributeInt("SearchCount");
                    var resultCount = node.GetAttributeInt("ResultCount");
                    if (!String.IsNullOrEmpty(title))
                    {
                        sortedSearchQueries.Add(new KeyValuePair<String, Int32[]>(title, new int[] { searchCount, resultCount }));
                    }
                }
                // When this list is empty, no label or table is written for top searches, and
                // topSearchesHeaderSet stays false.
                if(sortedSearchQueries.Count > 0)
                {
                    topSearchesHeaderSet = true;
                    var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                    para.AppendInnerXml(String.Format("<b>Top {0} searches</b>", topSearchesCount));
                    body.InnerXml += para.OuterXml;
                    
                    // Sorts by search count, then breaks ties by result count, both descending.
                    // Example: ("a",[5,2]), ("b",[5,9]) and ("c",[7,0]) come out as c, b, a.
                    var topSearches = sortedSearchQueries.OrderByDescending(searchResult => searchResult.Value[0]).ThenByDescending(searchResult => searchResult.Value[1]).Take(topSearchesCount);
                    XmlKit.XmlNodeCreator table = new XmlKit.XmlNodeCreator("table");
                    table.SetAttribute("style",
                        "width: 400px;caption-side: top;");
                    table.SetAttribute("class",
                        "TableStyle-Rows");
                    table.SetAttribute("cellspacing",
                        0);
                    StringBuilder rows = new StringBuilder();

                    rows.Append("<col style=\"width: 50%;\" class=\"Column-Column1\"/> ");
                    rows.Append("<col style=\"width: 25%;\" class=\"Column-Column1\" />");
                    rows.Append("<col style=\"width: 25%;\" class=\"Column-Column1\" />");

                    rows.Append("<thead >");
                    rows.Append("<tr class=\"Head-Header1\">");
                    rows.AppendFormat("<th align=\"left\" class=\"HeadE-Column1-Header1\">{0}</th>", "Search Query");
                    rows.AppendFormat("<th align=\"left\" class=\"HeadE-Column1-Header1\">{0}</th>", "Searches");
                    rows.AppendFormat("<th align=\"left\" class=\"HeadD-Column1-Header1\">{0}</th>", "Results");
                    rows.Append("</tr>");
                    rows.Append("</thead>");
                    rows.Append("<tbody>");

                    Boolean isColor = false;
                    foreach (KeyValuePair<String, Int32[]> searchResult in topSearches)
                    {
                        // As in the other tables, a row counts as last when its query text equals
                        // that of the final row.
                        Boolean lastRow = searchResult.Key == topSearches.Last().Key;
                        // {3} styles the first two cells and {4} the third; {1} is the search
                        // count and {5} the result count.
                        rows.AppendFormat("<tr class=\"Body-Body{2}\"><td class=\"Body{3}-Column1-Body{2}\">{0}</td><td class=\"Body{3}-Column1-Body{2}\">{1}</td><td class=\"Body{4}-Column1-Body{2}\">{5}</td></tr>", new object[] {   System.Security.SecurityElement.Escape(searchResult.Key), searchResult.Value[0],
                            isColor ? "2" : "1",lastRow ? "B" : "E",lastRow ? "A" : "D",searchResult.Value[1] });
                        isColor = !isColor;
                    }
                    rows.Append("</tbody>");
                    table.AppendInnerXml(rows.ToString());
                    body.InnerXml += table.OuterXml;
                }
            }

            

            // Example: only the no-result table is requested and no query has text, so neither
            // flag is set and the message appears. A shown no-result total suppresses the message,
            // even when it is 0.
            if (!showNoResultSearchTotal && !noResultsHeaderSet && !topSearchesHeaderSet)
            {
                var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                para.Node.InnerText = "No search data found";
                body.InnerXml += para.OuterXml;
            }
            body.InnerXml += "<br /><hr />";

        }


        /// <summary>
        /// Adds table and header information to the  XmlNode used to create Daily Email Manifest
        /// </summary>
        /// <param name="body">The target XmlNode.</param>
        /// <param name="liveHelpKey">The LiveHelp license key to use.</param>
        /// <param name="showTopCshCalls">Whether or not to top CSH calls should be shown or not</param>
        /// <param name="topCshCallsCount">the number of CSH calls to show</param>
        /// <param name="fromDateTime">The start date-time filter.</param>
        /// <param name="toDateTime">The end date-time filter.</param>
        private void SetManifestCSHCalls(XmlNode body, String liveHelpKey, Boolean showTopCshCalls, Int32 topCshCallsCount, DateTime? fromDateTime, DateTime? toDateTime)
        {
            // With the flag off, nothing is appended, not even the header or the closing rule.
            if(!showTopCshCalls)
            {
                return;
            }
            System.Xml.XmlDocument topCSHCalls = this.GetCshCalls(liveHelpKey, fromDateTime, toDateTime);
            // Each node's Title, CSHID and CshCallCount attributes become one entry; unlike the
            // search sections, empty values are kept.
            XmlNodeList cshListXML = topCSHCalls.DocumentElement.LookupDecendants("CSHID");
            List<ManifestCSHEntry> sortedCshCalls = new List<ManifestCSHEntry>();
            foreach (XmlNode node in cshListXML)
            {
                var title = node.GetAttributeString("Title");
                var CSHId = node.GetAttributeString("CSHID");
                var cshCallCount = node.GetAttributeInt("CshCallCount");
                ManifestCSHEntry entry = new ManifestCSHEntry();
                entry.Title = title;
                entry.CSH = CSHId;
                entry.Count = cshCallCount;
                sortedCshCalls.Add(entry);
            }

            var headerCreator = new TELTATRO.XmlKit.XmlNodeCreator("h3");
            headerCreator.Node.InnerText = "CSH Calls";
            // The header is written before the emptiness check, so an empty result still yields
            // the header, the fallback message and the rule.
            body.InnerXml += headerCreator.OuterXml;

            if (sortedCshCalls.Count > 0)
            {
                var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                para.AppendInnerXml(String.Format("<b>Top {0} CSH Calls Made</b>", topCshCallsCount));
                body.InnerXml += para.OuterXml;

                // A stable sort by call count, descending; tied entries keep the order in which
                // they were read.
                var topCshCalls = sortedCshCalls.OrderByDescending(searchResults => searchResults.Count).Take(topCshCallsCount);
                XmlKit.XmlNodeCreator table = new XmlKit.XmlNodeCreator("table");
                table.SetAttribute("style",
                    "width: 400px;caption-side: top;");
                table.SetAttribute("class",
                    "TableStyle-Rows");
                table.SetAttribute("cellspacing",
                    0);
                StringBuilder rows = new StringBuilder();

                rows.Append("<col style=\"width: 50%;\" class=\"Column-Column1\" /> ");
                rows.Append("<col style=\"width: 25%;\" class=\"Column-Column1\" />");
                rows.Append("<col style=\"width: 25%;\" class=\"Column-Column1\" />");

                rows.Append("<thead >");
                rows.Append("<tr class=\"Head-Header1\">");
                rows.AppendFormat("<th align=\"left\" class=\"HeadE-Column1-Header1\">{0}</th>", "CSHID");
                rows.AppendFormat("<th align=\"left\" class=\"HeadE-Column1-Header1\">{0}</th>", "Title");
                rows.AppendFormat("<th align=\"left\" class=\"HeadD-Column1-Header1\">{0}</th>", "Call Count");
                rows.Append("</tr>");
                rows.Append("</thead>");
                rows.Append("<tbody>");

                Boolean isColor = false;
                foreach (ManifestCSHEntry cshCall in topCshCalls)
                {
                    Boolean lastRow = cshCall == topCshCalls.Last();
                    // Both the CSH ID and the title are escaped, because either can hold text that
                    // would break the appended markup; the cells follow the CSHID, Title, Call
                    // Count header order.
                    rows.AppendFormat("<tr class=\"Body-Body{2}\"><td class=\"Body{3}-Column1-Body{2}\">{0}</td><td class=\"Body{3}-Column1-Body{2}\">{1}</td><td class=\"Body{4}-Column1-Body{2}\">{5}</td></tr>", new object[] {   System.Security.SecurityElement.Escape(cshCall.CSH), System.Security.SecurityElement.Escape(cshCall.Title),
                            isColor ? "2" : "1",lastRow ? "B" : "E",lastRow ? "A" : "D",cshCall.Count});
                    isColor = !isColor;
                }
                rows.Append("</tbody>");
                table.AppendInnerXml(rows.ToString());
                body.InnerXml += table.OuterXml;
            }
            else
            {
                var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                para.Node.InnerText = "No CSH call data found";
                body.InnerXml += para.OuterXml;
            }
            body.InnerXml += "<br /><hr />";
        }

        /// <summary>
        /// Adds table and header information to the  XmlNode used to create Daily Email Manifest
        /// </summary>
        /// <param name="body">The target XmlNode.</param>
        /// <param name="liveHelpKey">The LiveHelp license key to use.</param>
        /// <param name="showTopBrowsers">Whether or not the top browsers should be shown</param>
        /// <param name="topBrowserCount">the number of browsers to show</param>
        /// <param name="fromDateTime">The start date-time filter.</param>
        /// <param name="toDateTime">The end date-time filter.</param>
        private void SetManifestBrowsers(XmlNode body, String liveHelpKey, Boolean showTopBrowsers, Int32 topBrowserCount, DateTime? fromDateTime, DateTime? toDateTime)
        {
            if(!showTopBrowsers)
            {
                return;
            }
            // Each BrowserStat node supplies a BrowserID label and a ViewCount; every node is
            // kept, including those with empty labels.
            var browserStats = this.GetBrowserStatistics(liveHelpKey, fromDateTime, toDateTime);
            XmlNodeList statsListXML = browserStats.DocumentElement.LookupDecendants("BrowserStat");
            List<KeyValuePair<String, Int32>> sortedBrowserStats = new List<KeyValuePair<String, Int32>>();
            foreach (XmlNode node in statsListXML)
            {
                var title = node.GetAttributeString("BrowserID");
                var viewCount = node.GetAttributeInt("ViewCount");
                sortedBrowserStats.Add(new KeyValuePair<String, Int32>(title, viewCount));
            }
            var header = new TELTATRO.XmlKit.XmlNodeCreator("h3");
            header.Node.InnerText = "Browser Statistics";
            // As in the CSH section, the header is written whether or not any statistics came
            // back.
            body.InnerXml += header.OuterXml;

            if (sortedBrowserStats.Count > 0)
            {
                var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                para.AppendInnerXml(String.Format("<b>Top {0} Browsers</b>", topBrowserCount));
                body.InnerXml += para.OuterXml;
                
                // Ties in view count keep source order, and the label above states topBrowserCount
                // even when fewer browsers exist.
                var topBrowsers = sortedBrowserStats.OrderByDescending(searchResults => searchResults.Value).Take(topBrowserCount);
                XmlKit.XmlNodeCreator table = new XmlKit.XmlNodeCreator("table");
                table.SetAttribute("style",
                    "width: 400px;caption-side: top;");
                table.SetAttribute("class",
                    "TableStyle-Rows");
                table.SetAttribute("cellspacing",
                    0);
                StringBuilder rows = new StringBuilder();

                rows.Append("<col style=\"width: 75%;\" class=\"Column-Column1\"/> ");
                rows.Append("<col class=\"Column-Column1\" />");

                rows.Append("<thead >");
                rows.Append("<tr class=\"Head-Header1\">");
                rows.AppendFormat("<th align=\"left\" class=\"HeadE-Column1-Header1\">{0}</th>", "Browser");
                rows.AppendFormat("<th align=\"left\" class=\"HeadD-Column1-Header1\">{0}</th>", "View Count");
                rows.Append("</tr>");
                rows.Append("</thead>");
                rows.Append("<tbody>");

                Boolean isColor = false;
                foreach (KeyValuePair<String, Int32> browserStat in topBrowsers)
                {
                    // A row counts as last when its browser ID matches that of the final row,
                    // which puts the B/A classes on its cells.
                    Boolean lastRow = browserStat.Key == topBrowsers.Last().Key;
                    rows.AppendFormat("<tr class=\"Body-Body{2}\"><td class=\"Body{3}-Column1-Body{2}\">{0}</td><td class=\"Body{4}-Column1-Body{2}\">{1}</td></tr>", new object[] {System.Security.SecurityElement.Escape(browserStat.Key), browserStat.Value,
                        isColor ? "2" : "1", lastRow ? "B" : "E", lastRow ? "A" : "D" });
                    isColor = !isColor;
                }
                rows.Append("</tbody>");
                table.AppendInnerXml(rows.ToString());
                body.InnerXml += table.OuterXml;
            }
            else
            {
                var para = new TELTATRO.XmlKit.XmlNodeCreator("p");
                para.Node.InnerText = "No Browser data found";
                body.InnerXml += para.OuterXml;
            }
            // The closing rule is added after either the table or the "No Browser data found"
            // message.
            body.InnerXml += "<br /><hr />";
        }
    }
}
