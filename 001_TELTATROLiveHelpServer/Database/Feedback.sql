-- Feedback ("LiveHelp") database schema: tables and seed rows, MariaDB 10.11 reached through the TELTATRO.SqlKit
-- stand-in (stubs/SqlKit).  The installer creates and selects the database (default name
-- "LiveHelp.lhdb") and runs this script with SqlHelpers.ExecuteScript: batches are separated by lines holding
-- only GO, and the script names no database.
-- Inferred from the SQL in src (LiveHelpServerController partials, FeedbackConversionController).
-- Type mapping: uniqueidentifier -> CHAR(36)  (MySqlConnector returns System.Guid for CHAR(36))
--               bit              -> BOOLEAN   (= TINYINT(1), returned as System.Boolean)
--               tinyint (read as byte) -> TINYINT UNSIGNED (returned as System.Byte)
--               datetime         -> DATETIME(3)   int identity -> INT AUTO_INCREMENT
--               nvarchar(n)      -> VARCHAR(n)    nvarchar(max)/ntext/xml -> LONGTEXT
-- Columns are nullable unless the code always writes them; DEFAULTs equal the fallbacks the code uses
-- when it reads NULL.  ON DELETE CASCADE is required: DeleteHelpSystem and ClearAllData delete only
-- the ProjectSetup row ("projectsetup first due to cascade deleting all other data").
-- Table names are case-sensitive on this server (lower_case_table_names=0): keep the exact case.

CREATE TABLE Admin (
  Version              INT          NULL,          -- SELECT Version FROM Admin (GetSafeDBValue<int>); >= 4 => HelpSystemName exists
  ServerPassword       VARCHAR(255) NULL,          -- hash string (HashAlgorithmWrapper.ComputeHash)
  EnableServerPassword BOOLEAN      NOT NULL DEFAULT 0,
  EmailText            LONGTEXT     NULL,          -- registration e-mail template (UPDATE Admin SET EmailText=...)
  EmailSubject         VARCHAR(1024) NULL,
  EmailOptions         LONGTEXT     NULL           -- '<Items .../>' xml fragment
);
GO

CREATE TABLE ProjectSetup (
  ID                        INT AUTO_INCREMENT PRIMARY KEY,   -- SELECT @@IDENTITY after INSERT
  LiveHelpKey               VARCHAR(255) NOT NULL,            -- may be '' (GenerateLiveHelpKey in TorbeTra mode); no UNIQUE on purpose
  HelpSystemName            VARCHAR(255) NULL,
  PulseFeedID               CHAR(36)     NULL,                -- SqlDbType.UniqueIdentifier, read as Guid?
  AnonymousCommentsEnabled  BOOLEAN      NULL DEFAULT 0,
  FilteredCommentsEnabled   BOOLEAN      NULL DEFAULT 1,
  RatingEnabled             BOOLEAN      NULL DEFAULT 1,
  ExpireComments            BOOLEAN      NULL DEFAULT 0,
  ExpireCommentsAfterDays   INT          NULL DEFAULT 90,
  StartTime                 DATETIME(3)  NULL,
  EndTime                   DATETIME(3)  NULL,
  Months                    INT          NULL,
  OrderNumber               INT          NULL,
  AdminList                 LONGTEXT     NULL,
  ReviewerList              LONGTEXT     NULL,
  -- read only by GetNotificationEnabled (never called); the live flags are on ProjectUsers
  NotifySearchNoResultsEnabled      BOOLEAN NULL,
  NotifyTopicRatedEnabled           BOOLEAN NULL,
  NotifyCommentSubmittedEnabled     BOOLEAN NULL,
  NotifyCommentStatusChangedEnabled BOOLEAN NULL,
  NotifyCshCallEnabled              BOOLEAN NULL,
  KEY IX_ProjectSetup_LiveHelpKey (LiveHelpKey)
);
GO

-- Topic must NOT have Timestamp/Status/Subject/Username/UserGuid/Comment columns: the SqlSelect calls over
-- (Comment JOIN Topic JOIN ProjectSetup) use those names unqualified.
CREATE TABLE Topic (
  ID             INT AUTO_INCREMENT PRIMARY KEY,     -- SELECT @@IDENTITY after INSERT
  ProjectSetupID INT           NOT NULL,
  TopicPath      VARCHAR(2048) NOT NULL,
  TopicTitle     VARCHAR(1024) NULL,
  PulseID        CHAR(36)      NULL,                 -- Pulse Feed.Id of the topic page; joined from Pulse by [db].[Topic].PulseId
  KEY IX_Topic_PulseID (PulseID),
  CONSTRAINT FK_Topic_ProjectSetup FOREIGN KEY (ProjectSetupID) REFERENCES ProjectSetup (ID) ON DELETE CASCADE
);
GO

CREATE TABLE Comment (
  ID              INT AUTO_INCREMENT PRIMARY KEY,    -- (int)row["ID"] in FeedbackConversionController.GetComments
  CommentID       CHAR(36)      NOT NULL,
  ParentCommentID CHAR(36)      NULL,                -- 'ParentCommentID IS NULL' = top-level comment
  Version         VARCHAR(255)  NULL,
  TopicID         INT           NOT NULL,
  UserGuid        CHAR(36)      NULL,
  Username        VARCHAR(255)  NULL,
  Subject         VARCHAR(1024) NULL,
  Comment         LONGTEXT      NULL,
  Timestamp       DATETIME(3)   NOT NULL,
  Status          TINYINT UNSIGNED NOT NULL DEFAULT 0,  -- read with (byte)data["Status"] / GetSafeDBValue<Byte>
  Reviewer        VARCHAR(255)  NULL,
  AcceptTimestamp DATETIME(3)   NULL,
  UNIQUE KEY UX_Comment_CommentID (CommentID),
  KEY IX_Comment_Parent (ParentCommentID),
  CONSTRAINT FK_Comment_Topic FOREIGN KEY (TopicID) REFERENCES Topic (ID) ON DELETE CASCADE
);
GO

CREATE TABLE Rating (
  ID        INT AUTO_INCREMENT PRIMARY KEY,          -- GetValueInt(row,"ID"); DELETE ... Rating.ID = @IDn
  TopicID   INT NOT NULL,
  Rating    TINYINT UNSIGNED NOT NULL,               -- GetSafeDBValue<byte>(reader["Rating"])
  Timestamp DATETIME(3) NOT NULL,
  CONSTRAINT FK_Rating_Topic FOREIGN KEY (TopicID) REFERENCES Topic (ID) ON DELETE CASCADE
);
GO

CREATE TABLE TopicView (
  TopicID   INT NOT NULL,
  Timestamp DATETIME(3) NOT NULL,
  IPAddress VARCHAR(64)   NULL,
  Referrer  VARCHAR(2048) NULL,
  CSHID     VARCHAR(255)  NULL,
  EventType TINYINT UNSIGNED NULL,                   -- (TopicEventType)byte
  CONSTRAINT FK_TopicView_Topic FOREIGN KEY (TopicID) REFERENCES Topic (ID) ON DELETE CASCADE
);
GO

CREATE TABLE BrowserStats (
  TopicID        INT NOT NULL,
  Timestamp      DATETIME(3) NOT NULL,
  BrowserName    VARCHAR(255) NULL,
  BrowserVersion VARCHAR(255) NULL,
  CONSTRAINT FK_BrowserStats_Topic FOREIGN KEY (TopicID) REFERENCES Topic (ID) ON DELETE CASCADE
);
GO

CREATE TABLE OperatingSystemStats (
  TopicID         INT NOT NULL,
  Timestamp       DATETIME(3) NOT NULL,
  OperatingSystem VARCHAR(255) NULL,
  CONSTRAINT FK_OperatingSystemStats_Topic FOREIGN KEY (TopicID) REFERENCES Topic (ID) ON DELETE CASCADE
);
GO

CREATE TABLE SearchQuery (
  ID       INT AUTO_INCREMENT PRIMARY KEY,           -- SqlHelpers.SqlInsert returns the identity
  Query    VARCHAR(1024) NOT NULL,
  Language VARCHAR(64)   NULL                        -- 'Language IS NULL' branch
);
GO

CREATE TABLE SearchTerm (
  ID   INT AUTO_INCREMENT PRIMARY KEY,
  Term VARCHAR(255) NOT NULL
);
GO

CREATE TABLE SearchStem (
  ID   INT AUTO_INCREMENT PRIMARY KEY,
  Stem VARCHAR(255) NOT NULL
);
GO

-- ClearAllData deletes SearchTerm, SearchStem, SearchQuery in that order: these FKs must cascade.
CREATE TABLE SearchParsedQuery (
  SearchQueryID INT NOT NULL,
  SearchTermID  INT NOT NULL,
  SearchStemID  INT NOT NULL,
  CONSTRAINT FK_SPQ_Query FOREIGN KEY (SearchQueryID) REFERENCES SearchQuery (ID) ON DELETE CASCADE,
  CONSTRAINT FK_SPQ_Term  FOREIGN KEY (SearchTermID)  REFERENCES SearchTerm (ID)  ON DELETE CASCADE,
  CONSTRAINT FK_SPQ_Stem  FOREIGN KEY (SearchStemID)  REFERENCES SearchStem (ID)  ON DELETE CASCADE
);
GO

-- Search must NOT have LiveHelpKey/Query columns; SearchQuery/ProjectSetup must NOT have Timestamp/ResultCount
-- (GetSearchQueries uses Timestamp unqualified over Search JOIN ProjectSetup JOIN SearchQuery).
CREATE TABLE Search (
  SearchQueryID  INT NOT NULL,
  ProjectSetupID INT NOT NULL,
  UserGuid       CHAR(36)    NULL,
  IPAddress      VARCHAR(64) NULL,
  Timestamp      DATETIME(3) NOT NULL,
  EventType      TINYINT UNSIGNED NULL,              -- (SearchType)byte
  ResultCount    INT NOT NULL,
  CONSTRAINT FK_Search_ProjectSetup FOREIGN KEY (ProjectSetupID) REFERENCES ProjectSetup (ID) ON DELETE CASCADE,
  CONSTRAINT FK_Search_SearchQuery  FOREIGN KEY (SearchQueryID)  REFERENCES SearchQuery (ID)  ON DELETE CASCADE
);
GO

CREATE TABLE Synonym (
  ID             INT AUTO_INCREMENT PRIMARY KEY,
  ProjectSetupID INT NOT NULL,
  SynonymsFile   LONGTEXT NOT NULL,
  LastUpdated    DATETIME NOT NULL,                  -- whole seconds on purpose (code truncates ms; compared with '>' later)
  CONSTRAINT FK_Synonym_ProjectSetup FOREIGN KEY (ProjectSetupID) REFERENCES ProjectSetup (ID) ON DELETE CASCADE
);
GO

CREATE TABLE ExcludedIP (
  ProjectSetupID INT NOT NULL,
  IPAddress      VARCHAR(64) NOT NULL,               -- may contain '*' wildcards
  CONSTRAINT FK_ExcludedIP_ProjectSetup FOREIGN KEY (ProjectSetupID) REFERENCES ProjectSetup (ID) ON DELETE CASCADE
);
GO

CREATE TABLE ProjectUsers (
  ProjectSetupID                    INT NOT NULL,
  EmailAddress                      VARCHAR(255) NOT NULL,
  NotifySearchNoResultsEnabled      BOOLEAN NOT NULL DEFAULT 0,
  NotifyTopicRatedEnabled           BOOLEAN NOT NULL DEFAULT 0,
  NotifyCommentSubmittedEnabled     BOOLEAN NOT NULL DEFAULT 0,
  NotifyCommentStatusChangedEnabled BOOLEAN NOT NULL DEFAULT 0,
  NotifyCshCallEnabled              BOOLEAN NOT NULL DEFAULT 0,
  NotifyManifest                    BOOLEAN NOT NULL DEFAULT 0,
  CONSTRAINT FK_ProjectUsers_ProjectSetup FOREIGN KEY (ProjectSetupID) REFERENCES ProjectSetup (ID) ON DELETE CASCADE
);
GO

CREATE TABLE ProjectEmailSetup (
  ProjectSetupID INT NOT NULL,
  NotificationID INT NOT NULL,                       -- (int)EmailNotification
  EmailText      LONGTEXT NULL,
  EmailSubject   VARCHAR(1024) NULL,
  Options        LONGTEXT NULL,
  CONSTRAINT FK_ProjectEmailSetup_ProjectSetup FOREIGN KEY (ProjectSetupID) REFERENCES ProjectSetup (ID) ON DELETE CASCADE
);
GO

CREATE TABLE ManifestSetup (
  ProjectSetupID                INT NOT NULL,
  TopicViewShowTotal            BOOLEAN NULL,
  TopicViewShowTop              BOOLEAN NULL,
  TopicViewShowTopCount         INT     NULL,
  NonResultSearchesShowTotal    BOOLEAN NULL,
  NonResultSearchesShowTop      BOOLEAN NULL,
  NonResultSearchesTopCount     INT     NULL,
  SearchResultsShowTop          BOOLEAN NULL,
  SearchResultsTopCount         INT     NULL,
  CommentsShowTotal             BOOLEAN NULL,
  CommentsShowAccepted          BOOLEAN NULL,
  CommentsShowHidden            BOOLEAN NULL,
  CommentsShowPending           BOOLEAN NULL,
  CSHCallsShowTop               BOOLEAN NULL,
  CSHCallsTopCount              INT     NULL,
  BrowserStatsShowTop           BOOLEAN NULL,
  BrowserStatsTopCount          INT     NULL,
  OperatingSystemsStatsShowTop  BOOLEAN NULL,
  OperatingSystemsStatsTopCount INT     NULL,
  ActiveUsersShowTotal          BOOLEAN NULL,
  CONSTRAINT FK_ManifestSetup_ProjectSetup FOREIGN KEY (ProjectSetupID) REFERENCES ProjectSetup (ID) ON DELETE CASCADE
);
GO

CREATE TABLE ManifestTasks (
  ProjectSetupID     INT NOT NULL,
  Guid               VARCHAR(64) NOT NULL,           -- read as *string* (GetSafeDBValue(.., string.Empty)): not CHAR(36)
  DateFilterEnabled  BOOLEAN     NULL,               -- read as bool?
  DateFilterType     INT         NULL,
  DateFilterFromTime DATETIME(3) NULL,
  DateFilterFromDays INT         NULL,
  TaskTrigger        LONGTEXT    NULL,               -- xml fragment
  LastRunDate        DATETIME(3) NULL,
  CONSTRAINT FK_ManifestTasks_ProjectSetup FOREIGN KEY (ProjectSetupID) REFERENCES ProjectSetup (ID) ON DELETE CASCADE
);
GO

CREATE TABLE UserProfile (
  Guid                              CHAR(36)     NOT NULL PRIMARY KEY,   -- (Guid)list[0]["Guid"]
  PendingGuid                       CHAR(36)     NULL,
  SecretGuid                        CHAR(36)     NULL,
  Timestamp                         DATETIME(3)  NULL,
  Status                            INT          NULL,                   -- UserProfileStatus, GetValueInt
  Username                          VARCHAR(255) NULL,
  EmailAddress                      VARCHAR(255) NULL,
  PendingEmailAddress               VARCHAR(255) NULL,
  UILanguageOrder                   VARCHAR(255) NULL,
  CommentReplyNotification          BOOLEAN      NULL,  -- also 'SET {X}Notification = 0' (DisableUserProfileNotification)
  CommentSameTopicNotification      BOOLEAN      NULL,
  CommentSameHelpSystemNotification BOOLEAN      NULL,
  Fields                            LONGTEXT     NULL,  -- xml
  KEY IX_UserProfile_Email (EmailAddress),
  KEY IX_UserProfile_Secret (SecretGuid),
  KEY IX_UserProfile_Pending (PendingGuid)
);
GO

-- ---------------------------------------------------------------------------------------------
-- Seed rows the code expects to exist already
-- ---------------------------------------------------------------------------------------------
-- Exactly one Admin row: "UPDATE Admin SET ..." has no WHERE and "SELECT ... FROM Admin" uses ExecuteScalar/first row.
-- Version >= 4 makes GetProjectSetup() select HelpSystemName.  The e-mail template columns are filled by
-- the code itself while they are still NULL (InsertRegistrationEmail / InsertEmailNotifications -> UPDATE Admin ...).
INSERT INTO Admin (Version, ServerPassword, EnableServerPassword, EmailText, EmailSubject, EmailOptions)
VALUES (4, NULL, 0, NULL, NULL, NULL);
GO
