namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>A person's access level for peering in Pulse.</summary>
    public enum PulseAccessLevel
    {
        /// <summary>Full ownership access - can administer Peer-Group, Feed, and FeedFilter, and access all folders within contained in them.</summary>
        Owner = 1,
        /// <summary>Contributor access - contributor can view all folders, cannot administer Peer-Group, Feed, or FeedFilter.</summary>
        Contributor = 2,
        /// <summary>Commenter access - commenter access cannot create folders, or View Feed folder, only inner folders created by those with contributor access, can comment in these folders.</summary>
        Commenter = 3,
        /// <summary>Viewer access - Viewer cannot view the Feed folder, only inner folders created by those with contributor, or commenter access. This user can view & watch all folders below the top folder.</summary>
        Viewer = 4,
        /// <summary>No access - User cannot view this peer-group, Feed or FeedFilter.</summary>
        None = 5
    }
}
