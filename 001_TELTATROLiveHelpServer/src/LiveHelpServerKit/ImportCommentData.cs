/*
 * Plain record of one comment row for import; unlike CommentData, the parent and user ids may be
 * null and Status is a raw int.
 */
using System;

namespace TELTATRO.LiveHelpServerKit
{
    public class ImportCommentData
    {
        #region  Properties

        public int RowID { get; set; }    
        public Guid CommentID { get; set; }
        public Guid? ParentCommentID { get; set; }
        public int TopicID { get; set; }
        public Guid? UserGuid { get; set; }
        public string Comment { get; set; }
        public DateTime Timestamp { get; set; }
        public int Status { get; set; }

        #endregion
    }
}
