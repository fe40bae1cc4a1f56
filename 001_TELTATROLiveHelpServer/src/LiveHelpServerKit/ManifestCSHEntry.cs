/*
 * Plain mutable holder pairing a CSH string and a title with a count.
 */
namespace TELTATRO.LiveHelpServerKit
{
    public class ManifestCSHEntry
    {
        public string CSH { get; set; }
        public string Title { get; set; }
        public int Count { get; set; }
    }
}
