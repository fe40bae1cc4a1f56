namespace TELTATRO.LiveHelpCommonKit
{
    /// <summary>The code sent back to the client with a LiveHelpServerException.</summary>
    public enum LiveHelpExceptionCode
    {
        Error = 0,
        KeyExpired = 1,
        GeneralFailure = 2
    }

    /// <summary>The status of a comment (Comment.Status). Some states carry two names.</summary>
    public enum CommentStatus : byte
    {
        New = 0,
        Pending = 1,
        UnderReview = Pending,
        Accepted = 2,
        Approved = Accepted,
        Visible = Accepted,
        Rejected = 3,
        Discarded = Rejected,
        Hidden = 4,
        Response = 5
    }

    /// <summary>Comment status values as the Feedback data stores them.</summary>
    public static class CommentStatusEnum
    {
        public const int Closed = (int)CommentStatus.Accepted;
    }

    /// <summary>The status of a help-system user profile (UserProfile.Status).</summary>
    public enum UserProfileStatus
    {
        Approved = 0,
        Complete = Approved,
        PendingActivation = 1,
        Pending = PendingActivation
    }

    /// <summary>The e-mail notification templates (ProjectEmailSetup.NotificationID).</summary>
    public enum EmailNotification
    {
        Comment = 0,
        CommentReply = 1,
        Reply = CommentReply,
        CommentAddedToTopic = 2,
        ReplyCommenter = CommentAddedToTopic,
        Registration = 3,
        RegistrationAndActivation = Registration,
        SameHelpSystem = 4,
        ReplyProject = SameHelpSystem
    }

    public enum ManifestDateFilterType
    {
        None = 0,
        Date = 1,
        Range = 2
    }

    public static class Comment
    {
        public static string GetStatusName(CommentStatus status)
        {
            switch (status)
            {
                case CommentStatus.Pending: return "Pending";
                case CommentStatus.Accepted: return "Accepted";
                case CommentStatus.Rejected: return "Rejected";
                case CommentStatus.Hidden: return "Hidden";
                case CommentStatus.Response: return "Response";
                default: return "New";
            }
        }
    }

    public class LiveHelpCommonException : System.Exception
    {
        public LiveHelpCommonException(string message) : base(message) { }
    }
}
