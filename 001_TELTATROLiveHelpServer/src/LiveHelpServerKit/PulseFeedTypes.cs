namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>The kind of a Pulse feed filter (FeedFilter.FeedType).</summary>
    public enum PulseFeedFilterType
    {
        /// <summary>
        /// The numbers are fixed explicitly. Renumbering would change what existing values mean.
        /// </summary>
        Default = 0,
        System = 1,
        Delivered = 2,
        Custom = 3
    }

    /// <summary>The kind of a Pulse feed view (FeedView.Type).</summary>
    public enum PulseFeedViewType
    {
        Favorites = 0
    }
}
