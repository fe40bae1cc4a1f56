/*
 * Plain record linking an integer feedback topic ID to page, feed, filter and help-system feed
 * Guids.
 */
using System;

namespace TELTATRO.LiveHelpServerKit
{
  public class PulseTopicData
  {
    public int FeedbackTopicID { get; set; }
    public Guid PageID { get; set; }
    public Guid FeedID { get; set; }
    public Guid FeedFilterID { get; set; }
    public Guid HelpSystemFeedID { get; set; }
  }  
}
