/*
 * Plain mutable page record; the auto-properties do no validation, so unset values stay at their
 * defaults, such as Guid.Empty, null strings and false.
 */
using System;

namespace TELTATRO.LiveHelpServerKit
{
    public class PulsePage
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreatedUtc { get; set; }
        public bool Deleted { get; set; }
        public bool IsBrowsable { get; set; }
        public int ExternalAccessLevel { get; set; }
        public string EmailAddress { get; set; }
        public Guid FeedID { get; set; }
    }
}
