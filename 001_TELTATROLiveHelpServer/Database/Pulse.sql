-- Pulse database schema: tables, stored procedures and seed rows, MariaDB 10.11 reached through the
-- TELTATRO.SqlKit stand-in (stubs/SqlKit).  The installer creates and selects the database and
-- runs this script with SqlHelpers.ExecuteScript: batches are separated by lines holding only GO (each procedure
-- is one batch, so no DELIMITER is needed), and the script names no database.
-- Inferred from src/LiveHelpServerKit/PulseDatabaseController.cs (+ callers).  Same type mapping as Feedback.sql:
-- uniqueidentifier -> CHAR(36), bit -> BOOLEAN, datetime -> DATETIME(3), nvarchar(max) -> LONGTEXT.
-- Only columns the code touches are declared.  No foreign keys: the code never relies on cascades here
-- (deletes go through the *_Delete procedures), so the plainest form is PKs + a few lookup indexes.
-- Table names are case-sensitive on this server (lower_case_table_names=0): keep the exact case.

CREATE TABLE Login (
  Id       CHAR(36)     NOT NULL PRIMARY KEY,
  UserName VARCHAR(255) NOT NULL,
  Password VARCHAR(255) NOT NULL,                 -- Base64(PBKDF2-SHA1(pwd, 8 zero bytes, 10000, 32)) = 44 chars
  KEY IX_Login_UserName (UserName)
);
GO

CREATE TABLE Account (
  Id         CHAR(36)    NOT NULL PRIMARY KEY,
  Deleted    BOOLEAN     NOT NULL DEFAULT 0,
  Disabled   BOOLEAN     NOT NULL DEFAULT 0,
  CreatedUtc DATETIME(3) NOT NULL DEFAULT (UTC_TIMESTAMP(3)),
  FeedId     CHAR(36)    NULL,                    -- the account's own Feed; also the help-system feed (System_Create)
  KEY IX_Account_FeedId (FeedId)
);
GO

CREATE TABLE AccountLink (
  Id                       CHAR(36)     NOT NULL PRIMARY KEY,
  ExternalSystem           VARCHAR(255) NOT NULL,  -- 'AccountProvider/Source' | 'AccountProvider/Id' | 'AccountProvider/Name'
  ExternalSystemKey        VARCHAR(255) NOT NULL,  -- string (Login.Id as text for AccountProvider/Id): not CHAR(36)
  AccountId                CHAR(36)     NOT NULL,
  AuthenticationProviderId CHAR(36)     NOT NULL,
  KEY IX_AccountLink_Key (ExternalSystemKey),
  KEY IX_AccountLink_Account (AccountId)
);
GO

CREATE TABLE AccountFeed (                         -- InsertAccountFeed (not called in this tree)
  Id        CHAR(36) NOT NULL PRIMARY KEY,
  AccountId CHAR(36) NOT NULL,
  FeedId    CHAR(36) NOT NULL
);
GO

CREATE TABLE AuthenticationProvider (
  Id       CHAR(36) NOT NULL PRIMARY KEY,
  Settings LONGTEXT NULL                          -- LIKE '%Pulse.BuiltinAuthenticationProviderDescription%'
);
GO

CREATE TABLE AccountStats (
  Id                CHAR(36) NOT NULL PRIMARY KEY,
  AccountID         CHAR(36) NOT NULL,
  TotalPosts        INT NOT NULL DEFAULT 0,
  TotalComments     INT NOT NULL DEFAULT 0,
  TotalCommented    INT NOT NULL DEFAULT 0,
  TotalFirstFollows INT NOT NULL DEFAULT 0,
  TotalFollows      INT NOT NULL DEFAULT 0,
  TotalUnfollows    INT NOT NULL DEFAULT 0,
  TotalFollowed     INT NOT NULL DEFAULT 0,
  TotalUnfollowed   INT NOT NULL DEFAULT 0,
  TotalWords        INT NOT NULL DEFAULT 0,
  TotalLikes        INT NOT NULL DEFAULT 0,
  TotalLiked        INT NOT NULL DEFAULT 0,
  TotalQuestions    INT NOT NULL DEFAULT 0,
  TotalAnswers      INT NOT NULL DEFAULT 0,
  TotalVotes        INT NOT NULL DEFAULT 0,
  TotalVoted        INT NOT NULL DEFAULT 0,
  KEY IX_AccountStats_Account (AccountID)
);
GO

CREATE TABLE Feed (
  Id               CHAR(36)      NOT NULL PRIMARY KEY,
  Name             VARCHAR(1024) NOT NULL,
  DomainSecurityId CHAR(36)      NOT NULL,
  EntityTypeId     CHAR(36)      NOT NULL,
  a1               CHAR(36)      NULL,            -- written = Id by InsertFeed
  ParentFeedId     CHAR(36)      NULL,
  KEY IX_Feed_Parent (ParentFeedId),
  KEY IX_Feed_Name (Name(191))
);
GO

CREATE TABLE Page (
  Id                  CHAR(36)      NOT NULL PRIMARY KEY,
  Name                VARCHAR(1024) NOT NULL,
  Description         LONGTEXT      NULL,
  CreatedUtc          DATETIME(3)   NOT NULL DEFAULT (UTC_TIMESTAMP(3)),   -- read by GetPage, never written
  Deleted             BOOLEAN       NOT NULL DEFAULT 0,                    -- read by GetPage, never written by SQL text
  IsBrowsable         BOOLEAN       NOT NULL DEFAULT 1,
  ExternalAccessLevel INT           NOT NULL DEFAULT 0,
  EmailAddress        VARCHAR(255)  NULL,
  FeedId              CHAR(36)      NOT NULL,
  KEY IX_Page_FeedId (FeedId)
);
GO

CREATE TABLE PageFeed (                            -- InsertPageFeed (not called in this tree)
  Id     CHAR(36) NOT NULL PRIMARY KEY,
  FeedId CHAR(36) NOT NULL,
  PageId CHAR(36) NOT NULL
);
GO

CREATE TABLE FeedFilter (
  Id               CHAR(36)      NOT NULL PRIMARY KEY,
  Name             VARCHAR(1024) NOT NULL,
  Description      LONGTEXT      NULL,
  FeedId           CHAR(36)      NOT NULL,
  DomainSecurityId CHAR(36)      NOT NULL,
  IsPrimary        BOOLEAN       NOT NULL DEFAULT 0,
  FeedType         INT           NOT NULL DEFAULT 0,   -- PulseFeedFilterType
  KEY IX_FeedFilter_FeedId (FeedId)
);
GO

CREATE TABLE Activity (
  Id                   CHAR(36)    NOT NULL PRIMARY KEY,
  Sequence             INT         NOT NULL AUTO_INCREMENT,   -- identity: never inserted, MAX(Sequence) read, copied to ActivityDelivery
  CreatedBy            CHAR(36)    NOT NULL,                  -- = Account.Id (joined to User.AccountId)
  PostedUtc            DATETIME(3) NOT NULL,
  ReferencedActivityId CHAR(36)    NULL,
  ThreadSequence       INT         NULL,
  Text                 LONGTEXT    NULL,
  Type                 INT         NOT NULL,
  ToFeedFilterId       CHAR(36)    NOT NULL,
  Deleted              BOOLEAN     NOT NULL DEFAULT 0,
  UNIQUE KEY UX_Activity_Sequence (Sequence),
  KEY IX_Activity_ToFeedFilter (ToFeedFilterId)
);
GO

CREATE TABLE ActivityDelivery (
  Id           CHAR(36) NOT NULL PRIMARY KEY,
  ActivityId   CHAR(36) NOT NULL,
  FeedFilterId CHAR(36) NOT NULL,
  IsPrimary    BOOLEAN  NOT NULL DEFAULT 0,
  Sequence     INT      NULL,
  Notify       INT      NOT NULL DEFAULT 0,
  State        INT      NOT NULL DEFAULT 0,
  Delivered    BOOLEAN  NOT NULL DEFAULT 0,
  KEY IX_ActivityDelivery_FeedFilter (FeedFilterId)
);
GO

CREATE TABLE ActivitySubscription (
  Id         CHAR(36) NOT NULL PRIMARY KEY,
  ActivityId CHAR(36) NOT NULL,
  AccountId  CHAR(36) NOT NULL
);
GO

CREATE TABLE WordIndex (
  Id   CHAR(36)     NOT NULL PRIMARY KEY,
  Word VARCHAR(255) NOT NULL,
  KEY IX_WordIndex_Word (Word)
);
GO

CREATE TABLE ActivityWordIndex (
  ActivityId  CHAR(36) NOT NULL,
  WordIndexId CHAR(36) NOT NULL,
  PRIMARY KEY (ActivityId, WordIndexId)
);
GO

CREATE TABLE `Group` (
  Id                   CHAR(36)     NOT NULL PRIMARY KEY,
  Name                 VARCHAR(255) NOT NULL,
  Description          LONGTEXT     NULL,
  IsSystem             BOOLEAN      NOT NULL DEFAULT 0,
  CanViewPublicContent BOOLEAN      NOT NULL DEFAULT 0,
  KEY IX_Group_Name (Name)
);
GO

CREATE TABLE GroupMember (
  Id        CHAR(36) NOT NULL PRIMARY KEY,
  GroupId   CHAR(36) NOT NULL,
  AccountId CHAR(36) NOT NULL,
  KEY IX_GroupMember_Group (GroupId),
  KEY IX_GroupMember_Account (AccountId)
);
GO

-- User must NOT have a Deleted column and Account must NOT have EmailAddress (GetUserId uses both unqualified).
CREATE TABLE `User` (
  Id                 CHAR(36)     NOT NULL PRIMARY KEY,
  AccountId          CHAR(36)     NOT NULL,
  FirstName          VARCHAR(255) NULL,
  LastName           VARCHAR(255) NULL,
  EmailAddress       VARCHAR(255) NULL,
  Title              VARCHAR(255) NULL,
  Department         VARCHAR(255) NULL,
  Location           VARCHAR(255) NULL,
  Cell               VARCHAR(64)  NULL,
  Phone              VARCHAR(64)  NULL,
  AllowImpersonation BOOLEAN      NOT NULL DEFAULT 0,
  KEY IX_User_Account (AccountId),
  KEY IX_User_Email (EmailAddress)
);
GO

CREATE TABLE FeedSubscription (
  Id                  CHAR(36) NOT NULL PRIMARY KEY,
  FeedFilterId        CHAR(36) NOT NULL,
  AccountId           CHAR(36) NOT NULL,
  EnableNotifications BOOLEAN  NOT NULL DEFAULT 0
);
GO

CREATE TABLE AllowedFeedGroup (                    -- InsertAllowedFeedGroup (not called in this tree)
  Id          CHAR(36) NOT NULL PRIMARY KEY,
  GroupId     CHAR(36) NOT NULL,
  FeedId      CHAR(36) NOT NULL,
  AccessLevel INT      NOT NULL
);
GO

CREATE TABLE EntityType (
  Id         CHAR(36)     NOT NULL PRIMARY KEY,
  Name       VARCHAR(255) NOT NULL,
  PluralName VARCHAR(255) NULL,
  Code       VARCHAR(255) NULL,
  KEY IX_EntityType_Name (Name)
);
GO

CREATE TABLE DomainSecurity (
  Id CHAR(36) NOT NULL PRIMARY KEY
);
GO

CREATE TABLE DomainSecurityGroup (
  Id               CHAR(36) NOT NULL PRIMARY KEY,
  DomainSecurityId CHAR(36) NOT NULL,
  GroupId          CHAR(36) NOT NULL,
  AccessLevel      INT      NOT NULL,               -- PulseAccessLevel 1..5
  KEY IX_DSG_DomainSecurity (DomainSecurityId)
);
GO

CREATE TABLE DomainSecurityAccount (               -- only read (search query); never written in this tree
  DomainSecurityId CHAR(36) NOT NULL,
  AccountId        CHAR(36) NOT NULL,
  KEY IX_DSA_DomainSecurity (DomainSecurityId)
);
GO

CREATE TABLE FeedView (
  Id   CHAR(36)     NOT NULL PRIMARY KEY,
  Name VARCHAR(255) NOT NULL,
  Type INT          NOT NULL                        -- PulseFeedViewType
);
GO

CREATE TABLE FeedViewAccount (
  Id         CHAR(36) NOT NULL PRIMARY KEY,
  FeedViewId CHAR(36) NOT NULL,
  AccountId  CHAR(36) NOT NULL
);
GO

CREATE TABLE Invite (
  Id                 CHAR(36)     NOT NULL PRIMARY KEY,
  AccountId          CHAR(36)     NOT NULL,
  `Key`              CHAR(36)     NOT NULL,         -- invite code
  EmailAddress       VARCHAR(255) NULL,
  CreatedByAccountId CHAR(36)     NULL,
  KEY IX_Invite_Key (`Key`)
);
GO

CREATE TABLE Setting (
  Id          CHAR(36)    NOT NULL PRIMARY KEY,
  Value       LONGTEXT    NULL,
  ModifiedUtc DATETIME(3) NULL,
  Version     INT         NOT NULL DEFAULT 0        -- read with GetSafeDBValue(.., 0) -> int
);
GO

CREATE TABLE `System` (
  Id          CHAR(36)      NOT NULL PRIMARY KEY,
  AccountId   CHAR(36)      NOT NULL,
  Name        VARCHAR(1024) NOT NULL,
  Description LONGTEXT      NULL,
  KEY IX_System_Account (AccountId)
);
GO

-- ---------------------------------------------------------------------------------------------
-- Stored procedures called with CommandType.StoredProcedure.  Bodies are inferred (the T-SQL originals
-- are not in the tree).  Parameter names = the ADO parameter names without '@', because MySqlConnector
-- binds procedure parameters by name.  Columns are table-qualified: inside a MariaDB routine an
-- unqualified name that equals a parameter name means the parameter.
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE Invite_Create(IN Id CHAR(36), IN EmailAddress VARCHAR(255), IN `Key` CHAR(36),
                               IN CreatedByAccountId CHAR(36), IN AccountId CHAR(36))
BEGIN
  INSERT INTO Invite (Id, AccountId, `Key`, EmailAddress, CreatedByAccountId)
  VALUES (Id, AccountId, `Key`, EmailAddress, CreatedByAccountId);
END;
GO

CREATE PROCEDURE Invite_Delete(IN Id CHAR(36))
BEGIN
  DELETE FROM Invite WHERE Invite.Id = Id;
END;
GO

CREATE PROCEDURE Setting_Update(IN Id CHAR(36), IN Value LONGTEXT)
BEGIN
  INSERT INTO Setting (Id, Value, ModifiedUtc, Version) VALUES (Id, Value, UTC_TIMESTAMP(3), 1)
  ON DUPLICATE KEY UPDATE Value = VALUES(Value), ModifiedUtc = UTC_TIMESTAMP(3), Version = Setting.Version + 1;
END;
GO

-- CreatePulseHelpSystem calls System_Create and then only InsertAccountStats for the account, and
-- Account_Get_ByFeedId(system feed) must find it later: so System_Create creates the Account too.
CREATE PROCEDURE System_Create(IN FeedId CHAR(36), IN AccountId CHAR(36), IN Id CHAR(36),
                               IN Name VARCHAR(1024), IN Description LONGTEXT)
BEGIN
  INSERT INTO Account (Id, Deleted, Disabled, CreatedUtc, FeedId) VALUES (AccountId, 0, 0, UTC_TIMESTAMP(3), FeedId);
  INSERT INTO `System` (Id, AccountId, Name, Description) VALUES (Id, AccountId, Name, Description);
END;
GO

CREATE PROCEDURE System_Get_ByName(IN Name VARCHAR(1024))
BEGIN
  SELECT s.Id AS SystemId
  FROM `System` s INNER JOIN Account a ON a.Id = s.AccountId
  WHERE s.Name = Name AND a.Deleted = 0;
END;
GO

CREATE PROCEDURE Page_Delete(IN Id CHAR(36))
BEGIN
  UPDATE Page SET Page.Deleted = 1 WHERE Page.Id = Id;
END;
GO

CREATE PROCEDURE Feed_List_Children(IN FeedId CHAR(36))
BEGIN
  SELECT f.Id FROM Feed f WHERE f.ParentFeedId = FeedId;
END;
GO

CREATE PROCEDURE Feed_Update_Name(IN Id CHAR(36), IN Name VARCHAR(1024))
BEGIN
  UPDATE Feed SET Feed.Name = Name WHERE Feed.Id = Id;
END;
GO

CREATE PROCEDURE Account_Get_ByFeedId(IN FeedId CHAR(36))
BEGIN
  SELECT a.Id AS AccountId FROM Account a WHERE a.FeedId = FeedId;
END;
GO

CREATE PROCEDURE Account_Delete(IN Id CHAR(36))
BEGIN
  UPDATE Account SET Account.Deleted = 1 WHERE Account.Id = Id;
END;
GO

CREATE PROCEDURE FeedFilter_Get_Primary_ByFeedId(IN FeedId CHAR(36))
BEGIN
  SELECT ff.Id FROM FeedFilter ff WHERE ff.FeedId = FeedId AND ff.IsPrimary = 1;
END;
GO

CREATE PROCEDURE FeedFilter_List_ByFeed(IN FeedId CHAR(36))
BEGIN
  SELECT ff.Id FROM FeedFilter ff WHERE ff.FeedId = FeedId;
END;
GO


-- ---------------------------------------------------------------------------------------------
-- Seed rows the code expects to exist already
-- ---------------------------------------------------------------------------------------------
-- EntityType: 'User' (GetUserEntity -> EntityTypeId of every user feed), the System entity whose Id is the
-- constant PulseGuids.smPulseSystemEntity (help-system feeds), 'Group' (GetGroupEntity).
-- 'Topic' is created by the code itself (FeedbackConversionController.CreateTopicGroup).
INSERT INTO EntityType (Id, Name, PluralName, Code) VALUES
  ('ceccf37c-cb33-45be-9b67-a577218d882c', 'System', 'Systems', 'system'),
  ('f561be9f-481f-4a99-9652-ff08e7d6fc6b', 'User',   'Users',   'user'),
  ('cf22f09b-ec40-4291-8e2b-56793d703b18', 'Group',  'Groups',  'group');
GO

-- Built-in groups looked up by name (GetGroupId): All Users, Employees, Customers, Administrators, Anonymous.
-- CanViewPublicContent = 1 marks an "internal" user in GetUserCount (licence counting) - values are a guess.
INSERT INTO `Group` (Id, Name, Description, IsSystem, CanViewPublicContent) VALUES
  ('4c9b6026-112b-4d56-a411-bc9218aba8eb', 'All Users',      'All registered users', 1, 0),
  ('73f6f265-43ba-4d45-83ba-37a51d713635', 'Employees',      'Internal users',       1, 1),
  ('e8622051-4955-478c-a5de-11907b1d82b5', 'Customers',      'External users',       1, 0),
  ('cdac8ce9-5863-4543-a343-53a9ef5f94b6', 'Administrators', 'Administrators',       1, 1),
  ('c6fe0c12-91e1-4a29-a406-fb843cc3cc08', 'Anonymous',      'Anonymous visitors',   1, 0);
GO

-- The built-in authentication provider (GetPulseAuthenticationProviderId: Settings LIKE '%Pulse.BuiltinAuthenticationProviderDescription%').
INSERT INTO AuthenticationProvider (Id, Settings) VALUES
  ('8c578df6-c7d8-4f79-9c8e-8d00c3156b16', '{"$type":"Pulse.BuiltinAuthenticationProviderDescription, Pulse","Name":"Pulse"}');
GO

-- Settings read with GetPulseSetting.  smPulseEnableClientAccess {03E3CBB5-...} is mandatory
-- (GetCustomerGroupsEnabled dereferences the result; its value is a guess, nothing in this tree calls it).
-- Left out on purpose (GetPulseSetting gives null, read as empty / defaults):
--   smPulseSmtpServer {4C55DE0B-...}, smPulseSmtpPort {300E8B9C-...}, smPulseSmtpEnableSsl {66AD20E9-...},
--   smPulseSmtpUsername {FFF20598-...}, smPulseSmtpPassword {9C91DC73-...}, smPulseEmailNotificationConfig
--   {88CE117F-...}, smPulseUrl {D731938F-...}: written by configuration through Setting_Update;
--   smPulseAuthenticationKey {2D8719E9-B863-471B-8AA1-97204897C548} and smPulseAuthenticationPrivateKey
--   {1E46EBB1-97F9-499F-B0CD-FE7D43D79DAE}: LEFT FOR THE INSTALLER, which makes the key pair with
--   PulseDatabaseController.GenerateAuthenticationKeys and stores it through Setting_Update.
INSERT INTO Setting (Id, Value, ModifiedUtc, Version) VALUES
  ('03e3cbb5-eb0e-4ff3-8f6a-15aee4dbeb3f', 'False', UTC_TIMESTAMP(3), 1);
GO

-- Anonymous account: GetAnonymousAccount joins Feed.Name = 'Anonymous' to Account.FeedId;
-- GetPulseUsers hides User.FirstName = 'Anonymous'; member of the Anonymous group.
INSERT INTO DomainSecurity (Id) VALUES ('64ddf5fb-4c20-444c-a06f-b0b38a724f85');
GO
INSERT INTO Feed (Id, Name, DomainSecurityId, EntityTypeId, a1) VALUES
  ('f15966b3-b6e4-40e4-9fc6-86e6d744e76f', 'Anonymous', '64ddf5fb-4c20-444c-a06f-b0b38a724f85', 'f561be9f-481f-4a99-9652-ff08e7d6fc6b', 'f15966b3-b6e4-40e4-9fc6-86e6d744e76f');
GO
INSERT INTO Account (Id, Deleted, Disabled, FeedId) VALUES
  ('c94d5301-468d-4b7f-bbd6-7593564b4f02', 0, 0, 'f15966b3-b6e4-40e4-9fc6-86e6d744e76f');
GO
INSERT INTO `User` (Id, AccountId, FirstName, LastName) VALUES
  ('bd648eaa-fe5c-43bd-8140-7de9cd928234', 'c94d5301-468d-4b7f-bbd6-7593564b4f02', 'Anonymous', NULL);
GO
INSERT INTO GroupMember (Id, GroupId, AccountId) VALUES
  ('e48f95de-a72b-4986-8461-4a0ee15a5b82', 'c6fe0c12-91e1-4a29-a406-fb843cc3cc08', 'c94d5301-468d-4b7f-bbd6-7593564b4f02');
GO

-- PulseAdmin login: the admin program sets its password (UpdateLoginPassword("PulseAdmin", ...)); the shipped
-- default password is 'pass@word1' (SetPulseAdminPasswordDialog rejects it as the default).
-- Password = Base64(PBKDF2-HMAC-SHA1(password, 8 zero bytes, 10000 iterations, 32 bytes)) as
-- PasswordUtility.OneWayEncrypt makes it.  GetLoginStatus needs an AccountLink 'AccountProvider/Id' whose
-- key is the Login.Id text; IsLoginInAdminGroup needs the Administrators membership.
INSERT INTO Login (Id, UserName, Password) VALUES
  ('b3b54d23-0449-4f81-9a83-c310d4624752', 'PulseAdmin', 'yxHJLTydXJ4APLNmRMakqgrYyyiNFJ3R9JN4qrY7sZY=');
GO
INSERT INTO DomainSecurity (Id) VALUES ('af915587-24ba-45a8-866a-1db695f7d244');
GO
INSERT INTO Feed (Id, Name, DomainSecurityId, EntityTypeId, a1) VALUES
  ('fe82714d-57a6-4050-8699-67624de85d76', 'PulseAdmin', 'af915587-24ba-45a8-866a-1db695f7d244', 'f561be9f-481f-4a99-9652-ff08e7d6fc6b', 'fe82714d-57a6-4050-8699-67624de85d76');
GO
INSERT INTO Account (Id, Deleted, Disabled, FeedId) VALUES
  ('9696fcd9-4906-48bd-a5fe-5db732c3270c', 0, 0, 'fe82714d-57a6-4050-8699-67624de85d76');
GO
INSERT INTO AccountLink (Id, ExternalSystem, ExternalSystemKey, AccountId, AuthenticationProviderId) VALUES
  ('c7185166-66b8-4382-aaf2-a70cb2902e8e', 'AccountProvider/Source', 'invite',                                '9696fcd9-4906-48bd-a5fe-5db732c3270c', '8c578df6-c7d8-4f79-9c8e-8d00c3156b16'),
  ('6cf6cde0-e869-4902-bf10-a19435c25324', 'AccountProvider/Id',     'b3b54d23-0449-4f81-9a83-c310d4624752',  '9696fcd9-4906-48bd-a5fe-5db732c3270c', '8c578df6-c7d8-4f79-9c8e-8d00c3156b16'),
  ('3e81d9cb-6b48-4072-bb38-acd75b13c39a', 'AccountProvider/Name',   'PulseAdmin',                            '9696fcd9-4906-48bd-a5fe-5db732c3270c', '8c578df6-c7d8-4f79-9c8e-8d00c3156b16');
GO
INSERT INTO `User` (Id, AccountId, FirstName, LastName, EmailAddress) VALUES
  ('ac30b0d6-ff07-4f59-9167-62e5393629d3', '9696fcd9-4906-48bd-a5fe-5db732c3270c', 'Pulse', 'Admin', NULL);
GO
INSERT INTO GroupMember (Id, GroupId, AccountId) VALUES
  ('91b9ae37-3cd9-4449-9ee9-17b23800e477', 'cdac8ce9-5863-4543-a343-53a9ef5f94b6', '9696fcd9-4906-48bd-a5fe-5db732c3270c');
GO
