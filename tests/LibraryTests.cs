/*
 * Calls LiveHelpServerController the way the web site calls it, against the two databases the
 * shared fixture created. The areas covered are communities, help systems, user activation by
 * mail, server administration, keys and trial, topics with their linked pages, browser naming,
 * seat warnings and manifests. The databases and the mail folder persist across the collection.
 * Tests therefore use distinct community names and count the mails already received before acting.
 * Rows that a job behind the key check would write are inserted directly with
 * PulseServerFixture.Execute. Jobs that check a help system key are expected to refuse with 'Key
 * is invalid or expired.'.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.LiveHelpServerKit;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The server library's jobs, called as the web site calls them, on the databases of the installer.</summary>
    [Collection("PulseServer")]
    public class LibraryTests
    {
        private const string Feedback = PulseServerFixture.FeedbackDatabase;
        private readonly PulseServerFixture mServer;
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a controller from
        /// CreateController, which re-initialises the shared database controller.
        /// </summary>
        private readonly LiveHelpServerController mController;

        public LibraryTests(PulseServerFixture server)
        {
            mServer = server;
            mController = server.CreateController();
        }

        /// <summary>
        /// Adds a community and returns the Key attribute the server assigned to it, found by Name
        /// in the communities document that AddCommunity returns.
        /// </summary>
        private string AddCommunity(string name)
        {
            XmlDocument communities = mController.AddCommunity(name);
            return ((XmlElement)communities.SelectSingleNode("//Community[@Name='" + name + "']")).GetAttribute("Key");
        }

        [Fact]
        public void CommunitiesAreAddedRenamedListedAndDeleted()
        {
            string key = AddCommunity("Help One");
            FeedbackHelpSystem system = mController.GetHelpSystem(key);
            Assert.Equal("Help One", system.HelpSystemName);
            // One AddCommunity call affects both databases: it gives the help system a feed ID,
            // records the system name in PulseDatabase, and adds a project setup row with the same
            // key.
            Assert.NotNull(system.PulseFeedID);
            Assert.True(PulseDatabaseController.Shared.DoesSystemNameExist("Help One"));
            Assert.Contains(mController.GetProjectSetup(), row => (string)row["LiveHelpKey"] == key);

            mController.RenameCommunity(key, "Help Two");
            Assert.Equal("Help Two", mController.GetHelpSystems()[key].HelpSystemName);
            Assert.True(PulseDatabaseController.Shared.DoesSystemNameExist("Help Two"));

            // The administrator account from the installer sees the renamed community and gets
            // AllowManagement True.
            XmlDocument login = mController.GetCommunitiesLogin("PulseAdmin", "pass@word1");
            Assert.Equal("True", login.DocumentElement.GetAttribute("AllowManagement"));
            Assert.NotNull(login.SelectSingleNode("//Community[@Name='Help Two']"));

            // The EmailSubject written here must survive both a delete and a later add; the SELECT
            // below checks that the Admin row kept it.
            PulseServerFixture.Execute(Feedback, "UPDATE Admin SET EmailSubject = 'Welcome to Help'");
            mController.DeleteCommunity(key);
            Assert.Null(mController.GetHelpSystem(key));
            string other = AddCommunity("Help Three");
            Assert.Equal("Welcome to Help", PulseServerFixture.Execute(Feedback, "SELECT EmailSubject FROM Admin"));
            mController.DeleteCommunities(new List<string> { other });
            Assert.Null(mController.GetHelpSystem(other));
        }

        [Fact]
        public void CommunityNamesAndLoginsAreChecked()
        {
            AddCommunity("Taken");
            Assert.Equal("The community name provided is empty. Please enter a community name.",
                Assert.Throws<LiveHelpServerException>(() => mController.AddCommunity("")).Message);
            Assert.Equal("A system with the name 'Taken' already exists. Please enter a unique name.",
                Assert.Throws<LiveHelpServerException>(() => mController.AddCommunity("Taken")).Message);
            // A wrong password and a newly created user with the right password both get the same
            // generic error code, so the message does not tell which check failed.
            Assert.Equal("LiveHelpServer Error Code 1",
                Assert.Throws<LiveHelpServerException>(() => mController.GetCommunitiesLogin("PulseAdmin", "wrong")).Message);
            PulseDatabaseController.Shared.CreateUser("cleo@example.test", "Cleo", null, "Cleo", "cleo-pass", null, null, null, null, null);
            Assert.Equal("LiveHelpServer Error Code 1",
                Assert.Throws<LiveHelpServerException>(() => mController.GetCommunitiesLogin("cleo@example.test", "cleo-pass")).Message);
        }

        [Fact]
        public void UpdateHelpSystemsAddsRenamesAndRemoves()
        {
            // UpdateHelpSystems takes the whole wanted list: a new key in the list is added, and a
            // key left out is removed.
            var systems = mController.GetHelpSystems().Values.ToList();
            systems.Add(new FeedbackHelpSystem { LiveHelpKey = "NEW-KEY", HelpSystemName = "Added" });
            mController.UpdateHelpSystems(systems);
            Assert.Equal("Added", mController.GetHelpSystem("NEW-KEY").HelpSystemName);

            mController.UpdateHelpSystems(systems.Where(s => s.LiveHelpKey != "NEW-KEY").ToList());
            Assert.Null(mController.GetHelpSystem("NEW-KEY"));
        }

        [Fact]
        public void AUserIsActivatedByTheLinkInTheMailAndKeepsAProfile()
        {
            // Counting first matters because the mail folder keeps earlier tests' messages;
            // Mails(sent) then returns only the ones sent after this point.
            int sent = mServer.Mails().Count;
            var profile = new UserProfile(null);
            profile.Items["EmailAddress"] = "anna@example.test";
            profile.Items["Username"] = "Anna";
            profile.Items["UILanguageOrder"] = "en";
            profile.Items["CommentReplyNotification"] = "True";
            profile.Items["CommentSameTopicNotification"] = "True";
            profile.Items["CommentSameHelpSystemNotification"] = "False";
            profile.Items["FirstName"] = "Anna";
            // The secret passed to FinishActivateUser is taken from the link in the mail, not from
            // the Guid returned here. The regex takes the 36 hex-and-dash characters after
            // SecretGuid=.
            Guid pending = mController.StartActivateUser(profile);

            string mail = mServer.Mails(sent).Single();
            Assert.Contains("anna@example.test", mail);
            string secret = Regex.Match(mail, @"FinishActivateUser\.aspx\?SecretGuid=([0-9a-f-]{36})").Groups[1].Value;
            Assert.Contains("http://localhost:8080/Feedback/FinishActivateUser.aspx", mail);
            Assert.Equal(UserProfileStatus.PendingActivation.ToString(), mController.CheckUserStatus(pending));
            Assert.True(mController.FinishActivateUser(secret));

            UserProfile stored = mController.GetUserProfile("anna@example.test");
            // Status is stored as the enum's number, while CheckUserStatus above returned the
            // enum's name.
            Assert.Equal(((int)UserProfileStatus.Approved).ToString(), stored.GetItem("Status"));
            Assert.Equal("Anna", stored.GetItem("FirstName"));
            Assert.Equal(stored.GetItem("Guid"), mController.GetUserProfile(new Guid(stored.GetItem("Guid"))).GetItem("Guid"));

            stored.Items["FirstName"] = "Anne";
            // An update that keeps the e-mail address returns Guid.Empty. A profile with a new
            // address returns a non-empty Guid and stores that address as PendingEmailAddress
            // instead of replacing the current one.
            Assert.Equal(Guid.Empty, mController.UpdateUserProfile(stored.GetItem("Guid"), stored));
            // The notification is named without its 'Notification' suffix: CommentReply sets
            // CommentReplyNotification to False.
            mController.DisableUserProfileNotification(stored.GetItem("Guid"), "CommentReply");
            UserProfile updated = mController.GetUserProfiles("EmailAddress", "anna@example.test").Single();
            Assert.Equal("Anne", updated.GetItem("FirstName"));
            Assert.Equal("False", updated.GetItem("CommentReplyNotification"));

            var moved = new UserProfile(null);
            moved.Items["EmailAddress"] = "anna@example.org";
            moved.Items["UILanguageOrder"] = "en";
            Assert.NotEqual(Guid.Empty, mController.UpdateUserProfile(stored.GetItem("Guid"), moved));
            Assert.Equal("anna@example.org", mController.GetUserProfile(new Guid(stored.GetItem("Guid"))).GetItem("PendingEmailAddress"));
        }

        [Fact]
        public void ServerAdministrationJobs()
        {
            int sent = mServer.Mails().Count;
            mController.Ping();
            // PerformTest succeeds only with the SecretKey the fixture wrote to web.config; any
            // other value throws.
            Assert.True(mController.GetVersion() >= 4);
            Assert.True(mController.PerformTest("secret"));
            Assert.Throws<LiveHelpServerException>(() => mController.PerformTest("wrong"));

            // Exactly one new mail must reach the fixture's SMTP server; its decoded body carries
            // the success text.
            mController.SendTestEmail("secret", null, null, null, "admin@example.test");
            Assert.Contains("SMTP server settings are OK.", mServer.Mails(sent).Single());

            mController.SetServerPassword("server password");
            Assert.True(mController.ValidateServerPassword("server password"));
            Assert.False(mController.ValidateServerPassword("another"));
        }

        [Fact]
        public void ProjectUsersAndClearData()
        {
            string key = AddCommunity("With Users");
            int id = mController.GetHelpSystem(key).LiveHelpID;
            // NotifyManifest 1 in the table comes back as the string True in the XML.
            // GetProjectUsers appends ProjectUser elements under the element it is given.
            PulseServerFixture.Execute(Feedback, "INSERT INTO ProjectUsers (ProjectSetupID, EmailAddress, NotifyManifest) VALUES (@p0, @p1, 1)", id, "owner@example.test");
            Assert.Equal(new[] { "owner@example.test" }, mController.GetProjectUsersList(key).ToArray());
            var doc = new XmlDocument();
            doc.LoadXml("<Target />");
            mController.GetProjectUsers(key, doc.DocumentElement);
            Assert.Equal("True", ((XmlElement)doc.SelectSingleNode("//ProjectUser")).GetAttribute("NotifyManifest"));

            // ClearData removes every help system, including those left by earlier tests in the
            // collection.
            mController.ClearData();
            Assert.Empty(mController.GetHelpSystems());
        }

        [Fact]
        public void KeysLicenceAndTrial()
        {
            // Uploading the same key twice adds the times: 3 months plus 2 months gives 5 in
            // ProjectSetup.Months. The order number becomes the later one, 8.
            mController.UploadKeys("<Keys><Key Key='HOSTED-KEY' TimeUnit='Months' Time='3' OrderNumber='7' /></Keys>");
            mController.UploadKeys("<Keys><Key Key='HOSTED-KEY' TimeUnit='Months' Time='2' OrderNumber='8' /></Keys>");
            Assert.Equal(5, PulseServerFixture.Execute(Feedback, "SELECT Months FROM ProjectSetup WHERE LiveHelpKey = 'HOSTED-KEY'"));
            // Setting StartTime to now puts the key inside the window of one day either side that
            // is passed to GetActivatedKeys.
            PulseServerFixture.Execute(Feedback, "UPDATE ProjectSetup SET StartTime = @p0 WHERE LiveHelpKey = 'HOSTED-KEY'", DateTime.Now);
            XmlDocument keys = mController.GetActivatedKeys(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
            Assert.Equal("8", ((XmlElement)keys.SelectSingleNode("//Key[@Key='HOSTED-KEY']")).GetAttribute("OrderNumber"));

            XmlElement configuration = mController.GetPulseConfiguration().DocumentElement;
            Assert.Equal("True", configuration.GetAttribute("InTrial"));
            Assert.Equal("False", configuration.GetAttribute("TrialStatus"));
            // The count of 1 is the installer's administrator, the only internal user at this
            // point.
            Assert.Equal("1", configuration.GetAttribute("CurrentInternalUsers")); // PulseAdmin
            Assert.True(mController.GetPulseServerActivated());

            bool isEvaluation;
            Assert.False(new LiveHelpServerLicenseController().VerifyUserKey("HOSTED-KEY", out isEvaluation));
        }

        [Fact]
        public void TopicsGetPulsePagesAndAreDeleted()
        {
            string key = AddCommunity("Topics");
            int id = mController.GetHelpSystem(key).LiveHelpID;
            PulseServerFixture.Execute(Feedback, "INSERT INTO Topic (ProjectSetupID, TopicPath, TopicTitle) VALUES (@p0, 'Content/A.htm', 'Topic A')", id);
            string tid = new LiveHelpTopicEncryptedId(key, null, "Content/A.htm", null).Encoded;

            // The first call creates the stream and the second must return the same Guid. Both the
            // stream and its page then map back to the topic path, until DeleteTopic removes the
            // link.
            Guid stream = mController.GetPulseStreamID(tid);
            Assert.NotEqual(Guid.Empty, stream);
            Assert.Equal(stream, mController.GetPulseStreamID(tid));
            Assert.Equal("Content/A.htm", mController.GetTopicPathByStreamID(stream.ToString()));
            Guid page = PulseDatabaseController.Shared.GetPageIDForFeed(stream);
            Assert.Equal("Content/A.htm", mController.GetTopicPathByPageID(page.ToString()));

            mController.DeleteTopic(key, "Content/A.htm");
            Assert.Null(mController.GetTopicPathByStreamID(stream));
        }

        [Theory]
        [InlineData("Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.6099.71 Safari/537.36", "Chrome", "120.0.6099.71", "Windows 7")]
        [InlineData("Mozilla/5.0 (iPhone; CPU iPhone OS 17_1 like Mac OS X) AppleWebKit/605.1.15 Version/17.1 Mobile Safari/604.1", "Safari", "17.1", "iPhone")]
        public void OperatingSystemAndBrowserAreNamed(string userAgent, string browser, string version, string system)
        {
            // Only the user agent decides the expected answers. The capabilities carry a fixed
            // version 17.1 and an Unknown platform, yet Chrome must report 120.0.6099.71 from the
            // agent, and Windows NT 6.1 must be named Windows 7.
            var capabilities = new HttpBrowserCapabilities
            {
                Capabilities = new Hashtable { { "browser", browser == "Safari" ? "AppleMAC-Safari" : "Mozilla" }, { "version", "17.1" }, { "platform", "Unknown" } }
            };
            string operatingSystem, browserName, browserVersion;
            LiveHelpServerController.GetOSAndBrowserInfo(capabilities, userAgent, out operatingSystem, out browserName, out browserVersion);
            Assert.Equal(new[] { system, browser, version }, new[] { operatingSystem, browserName, browserVersion });
        }

        [Fact]
        public void SeatWarningsMailTheAdministrators()
        {
            // Gives the administrator a known address; each warning mail's decoded text must begin
            // with the X-Envelope-To header naming it.
            PulseServerFixture.Execute(PulseServerFixture.PulseDatabase, "UPDATE [User] SET EmailAddress = 'pulseadmin@example.test' WHERE FirstName = 'Pulse'");
            int sent = mServer.Mails().Count;
            mController.SendUserCountApproachingMaxEmail();
            mController.SendUserCountMaxReachedEmail();
            List<string> mails = mServer.Mails(sent);
            // There is one mail per call, in call order: the approaching warning mentions 90%, and
            // the reached warning mentions 100%.
            Assert.Equal(2, mails.Count);
            Assert.All(mails, mail => Assert.StartsWith("X-Envelope-To: pulseadmin@example.test", mail));
            Assert.Contains("90% of your user allowance", mails[0]);
            Assert.Contains("100% of your user allowance", mails[1]);
        }

        [Fact]
        public void ADueManifestEndsAtTheKeyCheck()
        {
            string key = AddCommunity("Manifests");
            int id = mController.GetHelpSystem(key).LiveHelpID;
            PulseServerFixture.Execute(Feedback, "INSERT INTO ProjectUsers (ProjectSetupID, EmailAddress, NotifyManifest) VALUES (@p0, 'owner@example.test', 1)", id);
            // A daily trigger makes the manifest due. GenerateManifests collects exceptions per
            // community key instead of throwing, and this community's single error is the key
            // check.
            PulseServerFixture.Execute(Feedback, "INSERT INTO ManifestTasks (ProjectSetupID, Guid, TaskTrigger) VALUES (@p0, 'daily', '<DailyTrigger DaysInterval=\"1\" />')", id);

            Dictionary<string, List<Exception>> errors = mController.GenerateManifests();
            Assert.IsType<LiveHelpServerException>(errors[key].Single());
        }

        /// <summary>
        /// Each job becomes one xUnit data row. All of them use a made-up key, and the topic ids
        /// are encoded from it.
        /// </summary>
        public static IEnumerable<object[]> JobsBehindTheKeyCheck()
        {
            string key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
            string tid = new LiveHelpTopicEncryptedId(key, null, "Content/A.htm", "A").Encoded;
            var doc = new XmlDocument();
            doc.LoadXml("<Sync />");
            return new List<Action<LiveHelpServerController>>
            {
                c => c.GetTopicComments(tid, null, null),
                c => c.LogTopic(tid, "127.0.0.1", null, null, 0, "Chrome", "120", "Linux", null),
                c => c.LogSearch(new LiveHelpTopicEncryptedId(key, null, null, null).Encoded, null, "127.0.0.1", 0, 0, "en", "help"),
                c => c.GetTopics(key, null, null),
                c => c.SubmitRating(tid, 4),
                c => c.GetTarget(key),
                c => c.SyncCommunity(key, doc),
                c => c.GetSynonymsFile(tid, DateTime.MinValue),
                c => c.GetPulseSearchResults(Guid.Empty, tid, "help", 10, 0),
            }.Select(job => new object[] { job });
        }

        [Theory]
        [MemberData(nameof(JobsBehindTheKeyCheck))]
        public void HelpSystemJobsEndAtTheKeyCheck(Action<LiveHelpServerController> job)
        {
            Assert.Equal("Key is invalid or expired.", Assert.Throws<LiveHelpServerException>(() => job(mController)).Message);
        }
    }
}
