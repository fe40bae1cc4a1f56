/*
 * Adding a comment through LiveHelpServerController must fail at the key check. The controller is
 * pointed at a database server that does not exist, so getting the 'Key is invalid or expired.'
 * message shows that the refusal came before any query.
 */
using System;
using System.IO;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.LiveHelpServerKit;
using Xunit;

namespace BackEnd.Tests
{
    public class CommentTests
    {
        [Fact]
        public void AddCommentEndsAtTheKeyCheckBeforeTheDatabase()
        {
            // A site whose database server does not exist: the key check must refuse before any query.
            string site = Path.Combine(Path.GetTempPath(), "PulseCommentSite");
            Directory.CreateDirectory(site);
            var controller = new LiveHelpServerController(site, "no-such-server", "LiveHelp.lhdb", "pulse", "pulse", null);
            string tid = new LiveHelpTopicEncryptedId("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", null, "Content/Topic.htm", null).Encoded;

            var e = Assert.Throws<LiveHelpServerException>(() => controller.AddComment(tid, null, "Anna", "Subject", "A comment"));
            Assert.Equal("Key is invalid or expired.", e.Message);
        }
    }
}
