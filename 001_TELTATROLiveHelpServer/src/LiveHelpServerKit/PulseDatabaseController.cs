/*
 * Reads and writes the Pulse social database over SQL: each method opens its own connection
 * through CreateDatabaseWrapper, runs one parameterized statement or stored procedure, and
 * disposes the connection before returning. Higher-level methods such as CreatePulseHelpSystem,
 * CreateUser, ActivateUser and GetLoginAccountCredentials chain these single-statement helpers.
 * They generate fresh GUIDs and pass them from one insert into the next, so that security, feed,
 * filter, account and user rows point at each other. Well-known group, entity type and provider
 * ids are looked up by name on first use and cached in fields shared by every caller of the
 * instance. A process-wide instance lives in Shared, which InitShared must fill before the static
 * CreatePulseHelpSystem runs. No method opens a transaction, so a failure in a chained sequence
 * leaves the rows already written in place.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.SqlKit;

namespace TELTATRO.LiveHelpServerKit
{
	public class PulseDatabaseController
	{
		/// <summary>
		/// Process-wide instance used by the static CreatePulseHelpSystem; it is set only through
		/// InitShared and reset to null by ClearShared.
		/// </summary>
		public static PulseDatabaseController Shared
		{
			get;
			private set;
		}
		/// <summary>
		/// Server, database and SQL credentials are handed unchanged to every DatabaseWrapper that
		/// CreateDatabaseWrapper builds.
		/// </summary>
		private string mServerName;
		/// <summary>
		/// Name of the separate feedback database; it is used only to build the cross-database
		/// Topic join in GetSystemSearchResults and stays null when the four-argument constructor
		/// is used.
		/// </summary>
		private string mFeedbackDatabase;
		private string mPulseDatabase;
		private string mUsername;
		private string mPassword;

		/// <summary>
		/// Guid.Empty marks "not looked up yet". A lookup that finds no row also returns
		/// Guid.Empty, so a missing group is queried again on every access instead of being cached.
		/// </summary>
		private Guid mPulseAllUsersGroupId = Guid.Empty;
		/// <summary>
		/// Resolved from the group named All Users on first read; later reads return the cached
		/// field without touching the database.
		/// </summary>
		public Guid PulseAllUsersGroupId
		{
			get
			{
				if (mPulseAllUsersGroupId == Guid.Empty)
				{
					mPulseAllUsersGroupId = GetAllUsersGroup();
				}
				return mPulseAllUsersGroupId;
			}
		}
		private Guid mPulseAccountProviderId = Guid.Empty;
		private Guid mPulseEmployeeGroupId = Guid.Empty;
		/// <summary>
		/// Caches the id of the group named Employees, which CreateUser joins when isAdmin is true.
		/// </summary>
		public Guid PulseEmployeeGroupId
		{
			get
			{
				if(mPulseEmployeeGroupId == Guid.Empty)
				{
					mPulseEmployeeGroupId = GetEmployeesGroup();
				}
				return mPulseEmployeeGroupId;
			}
		}
		private Guid mPulseCustomerGroupId = Guid.Empty;
		/// <summary>
		/// Caches the Customers group id, used by CreateUser for non-admin accounts and by
		/// IsLoginInCustomerGroup.
		/// </summary>
		public Guid PulseCustomerGroupId
		{
			get
			{
				if (mPulseCustomerGroupId == Guid.Empty)
				{
					mPulseCustomerGroupId = GetCustomerGroup();
				}
				return mPulseCustomerGroupId;
			}
		}
		private Guid mPulseUserEntityId = Guid.Empty;
		private Guid mPulseAdministratorsGroupId = Guid.Empty;
		/// <summary>
		/// Caches the Administrators group id for IsLoginInAdminGroup; GetAdminGroupEmails queries
		/// the same group directly through GetAdminGroup instead.
		/// </summary>
		public Guid PulseAdministratorsGroupId
		{
			get
			{
				if (mPulseAdministratorsGroupId == Guid.Empty)
				{
					mPulseAdministratorsGroupId = GetAdminGroup();
				}
				return mPulseAdministratorsGroupId;
			}
		}
		/// <summary>
		/// Caches the id of the authentication provider whose Settings text contains the built-in
		/// provider description; the AccountLink rows written by CreateUser and ActivateUser carry
		/// it.
		/// </summary>
		public Guid PulseAccountProviderId
		{
			get
			{
				if(mPulseAccountProviderId == Guid.Empty)
				{
					mPulseAccountProviderId = GetPulseAuthenticationProviderId();
				}
				return mPulseAccountProviderId;
			}
		}
		/// <summary>
		/// Caches the EntityType id named User, stamped on each personal feed that CreateUser
		/// creates.
		/// </summary>
		public Guid PulseUserEntityId
		{
			get
			{
				if (mPulseUserEntityId == Guid.Empty)
				{
					mPulseUserEntityId = GetUserEntity();
				}
				return mPulseUserEntityId;
			}
		}

		/// <summary>
		/// This form keeps the feedback database name needed by the search join; InitShared always
		/// uses this form.
		/// </summary>
		public PulseDatabaseController(string sname, string feedbackdbname, string pulsedbname, string username, string password)
		{
			mServerName = sname;
			mFeedbackDatabase = feedbackdbname;
			mPulseDatabase = pulsedbname;
			mUsername = username;
			mPassword = password;
		}

		/// <summary>
		/// Leaves mFeedbackDatabase null, so GetSystemSearchResults builds its Topic join with an
		/// empty database name in the brackets.
		/// </summary>
		public PulseDatabaseController(string sname, string pulsedbname, string username, string password)
		{
			mServerName = sname;
			mPulseDatabase = pulsedbname;
			mUsername = username;
			mPassword = password;
		}

		/// <summary>
		/// Creates Shared only when it is null. A second call with different settings is ignored,
		/// so reconfiguring requires ClearShared first.
		/// </summary>
		public static void InitShared(string sname, string feedbackdbname, string pulsedbname, string username, string password)
		{
			if (PulseDatabaseController.Shared == null)
			{
				PulseDatabaseController.Shared = new PulseDatabaseController(sname, feedbackdbname, pulsedbname, username, password);
			}
		}

		/// <summary>
		/// Drops the process-wide instance; the next InitShared builds a fresh one with empty
		/// lookup caches.
		/// </summary>
		public static void ClearShared()
		{
			PulseDatabaseController.Shared = null;
		}

		/// <summary>
		/// Provisions the Pulse rows for one feedback help system through Shared, so InitShared
		/// must have been called. A new DomainSecurity id is created first because the feed, its
		/// primary filter and the group grants all reference it. The account id is created here and
		/// passed to System_Create and to the stats insert. The returned PulseHelpSystem carries
		/// the feed, filter, account and system ids but not the domain security id.
		/// </summary>
		public static PulseHelpSystem CreatePulseHelpSystem(FeedbackHelpSystem system)
		{
			Guid domainSecurityID = Guid.NewGuid();
			PulseDatabaseController.Shared.InsertDomainSecurity(domainSecurityID);

			string systemName = system.HelpSystemName;
			// An empty or null HelpSystemName falls back to a default derived from the system's
			// LiveHelpID. That name is then used for the feed, the filter and the system row
			// alike.
			if(string.IsNullOrEmpty(systemName))
			{
				systemName = FeedbackHelpSystem.GetDefaultSystemName(system.LiveHelpID.ToString());
			}

			Guid domainFeedID = Guid.NewGuid();
			// The feed is typed with the system entity id from PulseGuids, not the cached user
			// entity id used for personal feeds.
			PulseDatabaseController.Shared.InsertFeed(domainFeedID, systemName, domainSecurityID, PulseGuids.smPulseSystemEntity);

			Guid domainFeedFilterID = Guid.NewGuid();
			// A single primary filter of type Default with a null description; personal feeds made
			// by CreateUser get three more filters besides.
			PulseDatabaseController.Shared.InsertFeedFilter(domainFeedFilterID, systemName, null, domainFeedID, domainSecurityID, true, (int)PulseFeedFilterType.Default);

			Guid accountID = Guid.NewGuid();
			Guid systemID = Guid.NewGuid();
			PulseDatabaseController.Shared.InsertSystem(systemID, domainFeedID, accountID, systemName, null);

			// All four counters start at zero for the system account.
			PulseDatabaseController.Shared.InsertAccountStats(accountID, 0, 0, 0, 0);

			// One DomainSecurityGroup row is written per pair, granting that group its access
			// level on the system feed; an empty list leaves the feed with no group grants.
			List<KeyValuePair<Guid, PulseAccessLevel>> defaultGroupSettings = FeedbackConversionController.CreateDomainSecurityGroupSettings(PulseDatabaseController.Shared);
			foreach (KeyValuePair<Guid, PulseAccessLevel> pair in defaultGroupSettings)
			{
				PulseDatabaseController.Shared.InsertDomainSecurityGroup(domainSecurityID, pair.Key, (int)pair.Value);
			}

			PulseHelpSystem pulseSystem = new PulseHelpSystem()
			{
				AccountID = accountID,
				FeedbackSystem = system,
				FeedFilterID = domainFeedFilterID,
				FeedID = domainFeedID,
				SystemID = systemID,
			};
			return pulseSystem;
		}

		/// <summary>
		/// Each call returns a new wrapper bound to the Pulse database. Callers connect, use and
		/// dispose it inside a using block, so no connection outlives a single method.
		/// </summary>
		public DatabaseWrapper CreateDatabaseWrapper()
		{
			return new DatabaseWrapper(mServerName, mPulseDatabase, mUsername, mPassword);
		}

		/// <summary>
		/// Stores the password argument exactly as given; CreateUser passes it through
		/// PasswordUtility.OneWayEncrypt first, and GetLoginAccountCredentials compares against
		/// that encoded form. Like the other Insert methods returning bool, it returns true or
		/// throws, never false.
		/// </summary>
		public bool InsertLogin(Guid id, string userName, string password)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO Login(id, UserName, Password) VALUES(@Id, @UserName, @Password)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@UserName", userName);
					wrapper.AddWithValue(cmd, "@Password", password);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Creates an account that is neither deleted nor disabled, stamped with the current UTC
		/// time and linked to its own feed. GetLoginAccountCredentials later rejects logins whose
		/// account has either flag set.
		/// </summary>
		public bool InsertAccount(Guid id, Guid feedID)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO Account(Id, Deleted, Disabled, CreatedUtc, FeedId) VALUES(@Id, @Deleted, @Disabled, @CreatedUtc, @FeedId)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Deleted", false);
					wrapper.AddWithValue(cmd, "@Disabled", false);
					wrapper.AddWithValue(cmd, "@CreatedUtc", DateTime.UtcNow);
					wrapper.AddWithValue(cmd, "@FeedId", feedID);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Writes three AccountLink rows for the same account and provider, keyed
		/// AccountProvider/Source, AccountProvider/Id and AccountProvider/Name. The Id row stores
		/// the login GUID as text, which is the value GetLoginStatus searches for when resolving a
		/// login to its account. Each row is inserted on its own connection, so a failure after the
		/// first leaves a partial set.
		/// </summary>
		public bool InsertAccountLink(string source, Guid loginID, string loginName, Guid accountID, Guid authenticationProviderId)
		{
			Guid idSource = Guid.NewGuid();
			InsertAccountLinkData(idSource, "AccountProvider/Source", source, accountID, authenticationProviderId);

			Guid idLogin = Guid.NewGuid();
			// Guid.ToString yields the default hyphenated form, the same form GetLoginStatus
			// produces for its lookup, so the two must stay in step.
			InsertAccountLinkData(idLogin, "AccountProvider/Id", loginID.ToString(), accountID, authenticationProviderId);

			Guid idName = Guid.NewGuid();
			InsertAccountLinkData(idName, "AccountProvider/Name", loginName, accountID, authenticationProviderId);

			return true;
		}

		/// <summary>
		/// Inserts one AccountLink row; ExternalSystem names the kind of key and ExternalSystemKey
		/// holds its value.
		/// </summary>
		private bool InsertAccountLinkData(Guid id, string externalSystem, string externalSystemKey, Guid accountID, Guid authenticationProviderId)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO AccountLink(Id, ExternalSystem, ExternalSystemKey, AccountId, AuthenticationProviderId) VALUES (@Id, @ExternalSystem, @ExternalSystemKey, @AccountId, @AuthenticationProviderId)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@ExternalSystem", externalSystem);
					wrapper.AddWithValue(cmd, "@ExternalSystemKey", externalSystemKey);
					wrapper.AddWithValue(cmd, "@AccountId", accountID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AuthenticationProviderId", authenticationProviderId, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Joins an account to a feed through a new AccountFeed row whose id the caller supplies.
		/// </summary>
		public bool InsertAccountFeed(Guid id, Guid accountID, Guid feedID)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO AccountFeed(Id, AccountId, FeedId) VALUES (@Id, @AccountId, @FeedId)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountId", accountID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@FeedId", feedID, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// The a1 column receives the same value as Id. When parentFeedID is null, ParentFeedId is
		/// left out of both the column list and the parameters, so the column takes its database
		/// default. GetSystemSearchResults walks this parent link to find child feeds.
		/// </summary>
		public bool InsertFeed(Guid id, string name, Guid domainSecurityID, Guid entityTypeID, Guid? parentFeedID = null)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = null;
				if (parentFeedID == null)
				{
					queryString = "INSERT INTO Feed(Id, Name, DomainSecurityId, EntityTypeId, a1) VALUES (@Id, @Name, @DomainSecurityId, @EntityTypeId, @Id)";
				}
				else
				{
					queryString = "INSERT INTO Feed(Id, Name, DomainSecurityId, EntityTypeId, a1, ParentFeedId) VALUES (@Id, @Name, @DomainSecurityId, @EntityTypeId, @Id, @ParentFeedId)";
				}

				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					wrapper.AddWithValue(cmd, "@DomainSecurityId", domainSecurityID);
					wrapper.AddWithValue(cmd, "@EntityTypeId", entityTypeID);
					if (parentFeedID != null)
					{
						// The cast unwraps the nullable and is reached only when parentFeedID has
						// a value.
						wrapper.AddWithValue(cmd, "@ParentFeedId", (Guid)parentFeedID);
					}

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Finds the built-in authentication provider by a substring match on its Settings text.
		/// The first matching row wins, and Guid.Empty comes back when none matches, which the
		/// PulseAccountProviderId cache retries on its next read.
		/// </summary>
		public Guid GetPulseAuthenticationProviderId()
		{
			Guid providerId = Guid.Empty;
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "SELECT Id FROM AuthenticationProvider WHERE Settings LIKE '%Pulse.BuiltinAuthenticationProviderDescription%'";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							providerId = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
						}
					}
				}
			}
			return providerId;
		}

		/// <summary>
		/// Only four counters come from arguments; the other eleven Total columns are written as
		/// literal zeros. The row gets its own fresh id, and UpdateAccountStats later finds it by
		/// AccountID.
		/// </summary>
		public bool InsertAccountStats(Guid accountID, int posts, int comments, int commented, int words)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO AccountStats(Id, AccountID, TotalPosts, TotalComments, TotalCommented, TotalFirstFollows, TotalFollows, TotalUnfollows, TotalFollowed, TotalUnfollowed, TotalWords, TotalLikes, TotalLiked, TotalQuestions, TotalAnswers, TotalVotes, TotalVoted) VALUES(@Id, @AccountID, @TotalPosts, @TotalComments, @TotalCommented, 0, 0, 0, 0, 0, @TotalWords, 0, 0, 0, 0, 0, 0)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountID", accountID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@TotalPosts", posts);
					wrapper.AddWithValue(cmd, "@TotalComments", comments);
					wrapper.AddWithValue(cmd, "@TotalCommented", commented);
					wrapper.AddWithValue(cmd, "@TotalWords", words);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Adds the arguments to the stored totals rather than replacing them: with TotalComments
		/// at 5 and comments 2, the row ends at 7, and negative arguments subtract. Every
		/// AccountStats row for the account is changed, and none is created if the account has no
		/// row.
		/// </summary>
		public bool UpdateAccountStats(Guid accountID, int comments, int commented, int words)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "UPDATE AccountStats SET TotalComments = TotalComments + @TotalComments, TotalCommented = TotalCommented + @TotalCommented, TotalWords = TotalWords + @TotalWords WHERE AccountID = @AccountID";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@AccountID", accountID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@TotalComments", comments);
					wrapper.AddWithValue(cmd, "@TotalCommented", commented);
					wrapper.AddWithValue(cmd, "@TotalWords", words);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// ExternalAccessLevel is always written as 0; the description passes through ToSafeDBValue
		/// while the name is written as given.
		/// </summary>
		public bool InsertPage(Guid id, string name, string description, bool isBrowseable, Guid feedID)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO Page(Id, Name, Description, IsBrowsable, ExternalAccessLevel, FeedId) VALUES(@Id, @Name, @Description, @IsBrowsable, @ExternalAccessLevel, @FeedId)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					wrapper.AddWithValue(cmd, "@Description", description.ToSafeDBValue());
					wrapper.AddWithValue(cmd, "@IsBrowsable", isBrowseable);
					wrapper.AddWithValue(cmd, "@ExternalAccessLevel", 0);
					wrapper.AddWithValue(cmd, "@FeedId", feedID, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// isPrimary marks the filter that GetPrimaryFeedFilter returns for the feed; CreateUser
		/// and CreatePulseHelpSystem each mark exactly one filter per feed as primary.
		/// </summary>
		public bool InsertFeedFilter(Guid id, string name, string description, Guid feedID, Guid domainSecurityID, bool isPrimary, int feedType)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO FeedFilter(Id, Name, Description, FeedId, DomainSecurityId, IsPrimary, FeedType) VALUES(@Id, @Name, @Description, @FeedId, @DomainSecurityId, @IsPrimary, @FeedType)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					wrapper.AddWithValue(cmd, "@Description", description.ToSafeDBValue());
					wrapper.AddWithValue(cmd, "@FeedId", feedID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@DomainSecurityId", domainSecurityID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@IsPrimary", isPrimary);
					wrapper.AddWithValue(cmd, "@FeedType", feedType);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Links a page to a feed with a new PageFeed row keyed by the supplied id.
		/// </summary>
		public bool InsertPageFeed(Guid id, Guid feedID, Guid pageID)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO PageFeed(Id, FeedId, PageId) VALUES(@Id, @FeedId, @PageId)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@FeedId", feedID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@PageId", pageID, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Writes one activity row aimed at a feed filter. When isParent is true, ThreadSequence is
		/// omitted and takes its database default; otherwise it is written as 0. The Sequence
		/// column is not written here, and InsertActivityDelivery later copies whatever value the
		/// database assigned to it.
		/// </summary>
		public bool InsertActivity(Guid id, Guid creatorID, DateTime posted, Guid referencedActivityID, string text, int type, Guid feedFilterID, bool isParent, bool isDeleted)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = string.Empty;
				if (isParent == true)
				{
					queryString = "INSERT into [Activity] (Id, CreatedBy, PostedUtc, ReferencedActivityId, [Text], [Type], ToFeedFilterId, Deleted) Values (@Id, @CreatedBy, @PostedUtc, @ReferencedActivityId, @Text, @Type, @ToFeedFilterId, @Deleted)";
				}
				else
				{
					queryString = "INSERT into [Activity] (Id, CreatedBy, PostedUtc, ReferencedActivityId, ThreadSequence, [Text], [Type], ToFeedFilterId, Deleted) Values (@Id, @CreatedBy, @PostedUtc, @ReferencedActivityId, 0, @Text, @Type, @ToFeedFilterId, @Deleted)";
				}
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@CreatedBy", creatorID, System.Data.SqlDbType.UniqueIdentifier);
					// ToUniversalTime leaves a Utc value unchanged and converts Local and
					// Unspecified values from the machine's local zone, so a UTC time passed in
					// must be marked DateTimeKind.Utc to be stored as is.
					wrapper.AddWithValue(cmd, "@PostedUtc", posted.ToUniversalTime());
					wrapper.AddWithValue(cmd, "@Text", text);
					wrapper.AddWithValue(cmd, "@Type", type);
					wrapper.AddWithValue(cmd, "@Deleted", isDeleted);
					// Guid.Empty stands for "no referenced activity" and is stored as NULL rather
					// than as a GUID of zeros.
					if (referencedActivityID != Guid.Empty)
						wrapper.AddWithValue(cmd, "@ReferencedActivityId", referencedActivityID, System.Data.SqlDbType.UniqueIdentifier);
					else
						wrapper.AddWithValue(cmd, "@ReferencedActivityId", DBNull.Value);
					wrapper.AddWithValue(cmd, "@ToFeedFilterId", feedFilterID, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the highest Sequence currently in Activity. On an empty table MAX yields a
		/// single NULL row, which is read through GetSafeDBValue with 0 as its fallback. The value
		/// is read on its own connection, so another writer can raise it before the caller uses it.
		/// </summary>
		public int GetActivitySequenceNumber()
		{
			int sequence = 0;
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "SELECT MAX(Sequence) AS Sequence FROM Activity";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							sequence = SqlHelpers.GetSafeDBValue(rdr["Sequence"], 0);
						}
					}
				}
			}
			return sequence;
		}

		/// <summary>
		/// New groups are always written as non-system groups. CanViewPublicContent is the flag
		/// GetUserCount uses to split internal from external users.
		/// </summary>
		public bool InsertGroup(Guid id, string name, string description, bool canSeePublic)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO [Group](Id, Name, Description, IsSystem, CanViewPublicContent) VALUES(@Id, @Name, @Description, @IsSystem, @CanViewPublicContent)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					wrapper.AddWithValue(cmd, "@Description", description);
					wrapper.AddWithValue(cmd, "@IsSystem", false);
					wrapper.AddWithValue(cmd, "@CanViewPublicContent", canSeePublic);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Adds a membership row with a fresh id. Nothing here checks for an existing membership,
		/// and IsAccountInGroup reports true as soon as one row exists.
		/// </summary>
		public bool InsertGroupMember(Guid groupId, Guid accountId)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO GroupMember(Id, GroupId, AccountId) VALUES(@Id, @GroupId, @AccountId)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@GroupId", groupId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountId", accountId, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// The group helpers here look groups up by fixed display name through GetGroupId, so a
		/// group renamed in the database makes its helper return Guid.Empty.
		/// </summary>
		public Guid GetAllUsersGroup()
		{
			return GetGroupId("All Users");
		}

		public Guid GetEmployeesGroup()
		{
			return GetGroupId("Employees");
		}

		public Guid GetCustomerGroup()
		{
			return GetGroupId("Customers");
		}

		public Guid GetAdminGroup()
		{
			return GetGroupId("Administrators");
		}

		public Guid GetAnonymousGroup()
		{
			return GetGroupId("Anonymous");
		}

		/// <summary>
		/// Exact name match. The first row read is used when several groups share a name, and
		/// Guid.Empty is returned when none matches.
		/// </summary>
		public Guid GetGroupId(string name)
		{
			Guid id = Guid.Empty;
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "SELECT Id FROM [Group] WHERE Name = @Name";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@Name", name);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
						}
					}
				}
			}
			return id;
		}

		/// <summary>
		/// The User row gets its own new id, distinct from the account id; GetUserId returns this
		/// row id, while most other methods work with the account id. AllowImpersonation is always
		/// false.
		/// </summary>
		public bool InsertUser(Guid accountId, string firstName, string lastName, string emailAddress, 
			string title, string department, string location, string cell, string phone)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO [User](Id, AccountId, FirstName, LastName, EmailAddress, Title, Department, Location, Cell, Phone, AllowImpersonation) " +
					"VALUES(@Id, @AccountId, @FirstName, @LastName, @EmailAddress, @Title, @Department, @Location, @Cell, @Phone, @AllowImpersonation)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountId", accountId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@FirstName", firstName);
					wrapper.AddWithValue(cmd, "@LastName", lastName);
					wrapper.AddWithValue(cmd, "@EmailAddress", emailAddress);
					wrapper.AddWithValue(cmd, "@Title", title);
					wrapper.AddWithValue(cmd, "@Department", department);
					wrapper.AddWithValue(cmd, "@Location", location);
					wrapper.AddWithValue(cmd, "@Cell", cell);
					wrapper.AddWithValue(cmd, "@Phone", phone);
					wrapper.AddWithValue(cmd, "@AllowImpersonation", false);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Subscribes an account to a feed filter with notifications off; CreateUser subscribes the
		/// owner only to its primary filter.
		/// </summary>
		public bool InsertFeedSubscription(Guid feedFilterId, Guid accountId)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO FeedSubscription(Id, FeedFilterId, AccountId, EnableNotifications) VALUES(@Id, @FeedFilterId, @AccountId, 0)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@FeedFilterId", feedFilterId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountId", accountId, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		public bool InsertActivityDelivery(Guid activityId, Guid feedFilterId, bool isPrimary)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = @"
INSERT into [ActivityDelivery] (Id, ActivityId, FeedFilterId, IsPrimary, Sequence, Notify, State, Delivered) Values (@Id, @ActivityId, @FeedFilterID, @IsPrimary, COALESCE(@Sequence, (SELECT Sequence from Activity where Id = @ActivityId)), @Notify, @State, @Delivered)
";

				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@ActivityId", activityId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@FeedFilterId", feedFilterId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@IsPrimary", isPrimary);
					wrapper.AddWithValue(cmd, "@Sequence", DBNull.Value);
					wrapper.AddWithValue(cmd, "@Notify", 0);
					wrapper.AddWithValue(cmd, "@State", 100);
					wrapper.AddWithValue(cmd, "@Delivered", isPrimary);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Grants a group an access level on a feed through a new AllowedFeedGroup row.
		/// </summary>
		public bool InsertAllowedFeedGroup(Guid groupId, Guid feedId, int accessLevel)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO AllowedFeedGroup(Id, GroupId, FeedId, AccessLevel) VALUES(@Id, @GroupId, @FeedId, @AccessLevel)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@GroupId", groupId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccessLevel", accessLevel);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Entity types are looked up by their Name column; the User type is stamped on personal
		/// feeds in CreateUser.
		/// </summary>
		public Guid GetUserEntity()
		{
			return GetEntityTypeID("User");
		}

		public Guid GetGroupEntity()
		{
			return GetEntityTypeID("Group");
		}

		/// <summary>
		/// The first matching EntityType row wins; Guid.Empty comes back when the name is absent.
		/// </summary>
		public Guid GetEntityTypeID(string name)
		{
			Guid id = Guid.Empty;
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "SELECT Id FROM EntityType WHERE Name = @Name";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@Name", name);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
						}
					}
				}
			}
			return id;
		}

		/// <summary>
		/// A DomainSecurity row holds only its id. Feeds, filters and group grants reference it, so
		/// it has to be inserted before them.
		/// </summary>
		public bool InsertDomainSecurity(Guid domainSecurityId)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO DomainSecurity(Id) VALUES(@Id)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@Id", domainSecurityId, System.Data.SqlDbType.UniqueIdentifier);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Grants one group an access level on a domain security; the level is the integer value of
		/// PulseAccessLevel as cast by the callers.
		/// </summary>
		public bool InsertDomainSecurityGroup(Guid domainSecurityId, Guid groupId, int accessLevel)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO DomainSecurityGroup(Id, DomainSecurityId, GroupId, AccessLevel) VALUES(@Id, @DomainSecurityId, @GroupId, @AccessLevel)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@DomainSecurityId", domainSecurityId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@GroupId", groupId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccessLevel", accessLevel);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Locates the anonymous account through the feed named Anonymous and the account that owns
		/// that feed. Returns null when no such pair exists; with several matches only the first
		/// row is used.
		/// </summary>
		public PulseAccountData GetAnonymousAccount()
		{
			PulseAccountData anonymousAccount = null;

			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = @"SELECT Account.Id AS 'AccountId', Feed.Id AS 'FeedId', Feed.DomainSecurityId as 'DomainSecurityId' FROM Feed
                                   INNER JOIN Account ON Feed.Id = Account.FeedId
                                   WHERE Feed.Name = 'Anonymous'";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							Guid accountID = SqlHelpers.GetSafeDBValue(rdr["AccountId"], Guid.Empty);
							Guid feedID = SqlHelpers.GetSafeDBValue(rdr["FeedId"], Guid.Empty);
							Guid domainSecurityID = SqlHelpers.GetSafeDBValue(rdr["DomainSecurityId"], Guid.Empty);

							anonymousAccount = new PulseAccountData();
							anonymousAccount.AccountID = accountID;
							anonymousAccount.FeedID = feedID;
							anonymousAccount.DomainSecurityID = domainSecurityID;
						}
					}
				}
			}

			return anonymousAccount;
		}

		/// <summary>
		/// Adds an entity type row with the caller's id, name, plural name and code.
		/// </summary>
		public bool InsertEntityType(Guid id, string name, string pluralName, string code)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO EntityType(Id, Name, PluralName, Code) VALUES(@Id, @Name, @PluralName, @Code)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					wrapper.AddWithValue(cmd, "@PluralName", pluralName);
					wrapper.AddWithValue(cmd, "@Code", code);
					
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Creates a feed view row that is not yet tied to any account; InsertFeedViewAccount links
		/// it afterwards.
		/// </summary>
		public bool InsertFeedView(Guid feedViewID, string name, int type)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO FeedView(Id, Name, Type) VALUES(@Id, @Name, @Type)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", feedViewID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					wrapper.AddWithValue(cmd, "@Type", type);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		public bool InsertFeedViewAccount(Guid feedViewID, Guid accountID)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO FeedViewAccount(Id, FeedViewId, AccountId) VALUES(@Id, @FeedViewId, @AccountId)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@FeedViewId", feedViewID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountId", accountID, System.Data.SqlDbType.UniqueIdentifier);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Subscribes an account to a single activity with a fresh row id.
		/// </summary>
		public bool InsertActivitySubscription(Guid activityID, Guid accountID)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "INSERT INTO ActivitySubscription(Id, ActivityId, AccountId) VALUES(@Id, @ActivityId, @AccountId)";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;

					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@ActivityId", activityID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountId", accountID, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Always returns a PulseInvite object. When no invite has the given Key, its properties
		/// keep their initial values, and ActivateUser treats an InviteID of Guid.Empty as not
		/// found.
		/// </summary>
		public PulseInvite GetInviteByInviteCode(Guid inviteCode)
		{
			PulseInvite invite = new PulseInvite();
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "SELECT [Id], [AccountID], [Key], [EmailAddress] FROM Invite WHERE [Key] = @Key";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@Key", inviteCode);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							invite.InviteID = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							invite.AccountID = SqlHelpers.GetSafeDBValue(rdr["AccountId"], Guid.Empty);
							invite.EmailAddress = SqlHelpers.GetValueString(rdr["EmailAddress"]);
							invite.InviteCode = SqlHelpers.GetSafeDBValue(rdr["Key"], Guid.Empty);
						}
					}
				}
			}
			return invite;
		}

		/// <summary>
		/// Runs the Invite_Create procedure with a fresh row id and a fresh Key. Only the Key is
		/// returned, because GetInviteByInviteCode and ActivateUser look invites up by Key.
		/// CreateUser passes the new account as both the invitee and the creator.
		/// </summary>
		public Guid InsertInvite(string emailAddress, Guid accountID, Guid createdByAccountID)
		{
			Guid inviteCode = Guid.NewGuid();
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "Invite_Create";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@Id", Guid.NewGuid(), System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@EmailAddress", emailAddress);
					wrapper.AddWithValue(cmd, "@Key", inviteCode, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@CreatedByAccountId", createdByAccountID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountId", accountID, System.Data.SqlDbType.UniqueIdentifier);
					cmd.ExecuteNonQuery();
				}
			}
			return inviteCode;
		}

		/// <summary>
		/// A missing page yields a PulsePage whose properties were never assigned rather than null,
		/// so a null test cannot detect absence.
		/// </summary>
		public PulsePage GetPage(Guid id)
		{
			PulsePage page = new PulsePage();
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "SELECT [Id], [Name], [Description], [CreatedUtc], [Deleted], [IsBrowsable], [ExternalAccessLevel], [EmailAddress], [FeedId] FROM [Page] WHERE [Id] = @Id";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@Id", id);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							page.ID = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							page.Name = SqlHelpers.GetValueString(rdr["Name"]);
							page.Description = SqlHelpers.GetValueString(rdr["Description"]);
							page.CreatedUtc = SqlHelpers.GetValueDateTime(rdr["CreatedUtc"], DateTime.MinValue);
							page.Deleted = SqlHelpers.GetSafeDBValue(rdr["Deleted"], false);
							page.IsBrowsable = SqlHelpers.GetSafeDBValue(rdr["IsBrowsable"], false);
							page.ExternalAccessLevel = SqlHelpers.GetValueInt(rdr["ExternalAccessLevel"], 0);
							page.EmailAddress = SqlHelpers.GetValueString(rdr["EmailAddress"]);
							page.FeedID = SqlHelpers.GetSafeDBValue(rdr["FeedId"], Guid.Empty);
						}
					}
				}
			}
			return page;
		}

		/// <summary>
		/// Writes a setting value through the Setting_Update procedure; GetPulseSetting reads the
		/// same row by id.
		/// </summary>
		public bool UpdatePulseSetting(Guid id, string setting)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "Setting_Update";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Value", setting);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Returns null when no setting has the id. Otherwise, NULL columns come back as the
		/// GetSafeDBValue fallbacks given here: an empty string, DateTime.MinValue and version 0.
		/// </summary>
		public PulseSetting GetPulseSetting(Guid id)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "SELECT Value, ModifiedUtc, Version FROM Setting WHERE Id = @Id";
					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							string setting = SqlHelpers.GetSafeDBValue(rdr["Value"], string.Empty);
							DateTime modifiedUtc = SqlHelpers.GetSafeDBValue(rdr["ModifiedUtc"], DateTime.MinValue);
							int version = SqlHelpers.GetSafeDBValue(rdr["Version"], 0);
							return new PulseSetting(id, setting, modifiedUtc, version);
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Names of every group the account belongs to, one entry per membership row; a NULL group
		/// name is added as null rather than skipped.
		/// </summary>
		public List<string> GetGroupsForUser(Guid id)
		{
			List<string> groups = new List<string>();
			using (DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				var queryString = "SELECT [Group].[Name] FROM [GroupMember] JOIN [Group] ON [GroupMember].[GroupID] = [Group].[ID] " +
											"WHERE [GroupMember].[AccountID] = @AccountID";
				using (DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "AccountID", id);
					using (DbDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							string value = SqlHelpers.GetSafeDBValue(reader["Name"], (string)null);
							groups.Add(value);
						}
					}
				}
			}
			return groups;
		}

		/// <summary>
		/// Creates the system row through the System_Create procedure; CreatePulseHelpSystem passes
		/// a null description.
		/// </summary>
		public bool InsertSystem(Guid id, Guid feedId, Guid accountId, string name, string description)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "System_Create";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@AccountId", accountId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Id", id, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					wrapper.AddWithValue(cmd, "@Description", description);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Creates a complete personal account in a fixed order, each step on its own connection:
		/// login, domain security, feed, account, then either an immediate account link or an
		/// invite. These are followed by the feed filters, a Favorites view, stats, the user
		/// profile and one group membership. The domain security must exist before the feed and
		/// filters, and the account before anything keyed by AccountId. A failure midway leaves the
		/// earlier rows in place. InviteCode in the result stays Guid.Empty when activate is true.
		/// </summary>
		public PulseAccountData CreateUser(string emailAddress, string firstName, string lastName, string displayName, string password, string title, string department, string location, string cell, string phone, bool activate = false, bool isAdmin = false, int posts = 0, int comments = 0, int commented = 0, int words = 0)
		{
			Guid loginID = Guid.NewGuid();
			// Only the one-way encoded password is stored; GetLoginAccountCredentials encodes each
			// attempt the same way before comparing.
			InsertLogin(loginID, emailAddress, PasswordUtility.OneWayEncrypt(password));

			Guid domainSecurityID = Guid.NewGuid();
			InsertDomainSecurity(domainSecurityID);

			Guid domainFeedID = Guid.NewGuid();
			InsertFeed(domainFeedID, displayName, domainSecurityID, PulseUserEntityId);

			Guid accountID = Guid.NewGuid();
			InsertAccount(accountID, domainFeedID);
			Guid inviteCode = Guid.Empty;
			// With activate true, the login is linked to the account at once under the built-in
			// provider, so GetLoginAccountCredentials succeeds right away. Otherwise only an
			// invite is created, and logins fail until ActivateUser adds the link.
			if (activate == true)
			{
				InsertAccountLink("invite", loginID, emailAddress, accountID, PulseAccountProviderId);
			}
			else
			{
				inviteCode = InsertInvite(emailAddress, accountID, accountID);
			}

			Guid domainFeedFilterID = Guid.NewGuid();
			// Four filters share the display name as Name: the primary Default filter with an
			// empty description, and non-primary System, Delivered and Custom filters described as
			// Top News, Deliveries and Read It Later.
			InsertFeedFilter(domainFeedFilterID, displayName, string.Empty, domainFeedID, domainSecurityID, true, (int)PulseFeedFilterType.Default);
			InsertFeedFilter(Guid.NewGuid(), displayName, "Top News", domainFeedID, domainSecurityID, false, (int)PulseFeedFilterType.System);
			InsertFeedFilter(Guid.NewGuid(), displayName, "Deliveries", domainFeedID, domainSecurityID, false, (int)PulseFeedFilterType.Delivered);
			InsertFeedFilter(Guid.NewGuid(), displayName, "Read It Later", domainFeedID, domainSecurityID, false, (int)PulseFeedFilterType.Custom);
			// Only the primary filter gets a subscription.
			InsertFeedSubscription(domainFeedFilterID, accountID);

			Guid feedViewID = Guid.NewGuid();
			InsertFeedView(feedViewID, "Favorites", (int)PulseFeedViewType.Favorites);
			InsertFeedViewAccount(feedViewID, accountID);

			InsertAccountStats(accountID, posts, comments, commented, words);

			// An empty or null firstName is replaced by displayName, so the profile always has a
			// first name; lastName is stored as given.
			InsertUser(accountID, string.IsNullOrEmpty(firstName) ? displayName : firstName, lastName, emailAddress, title, department, location, cell, phone);

			// isAdmin places the account in the Employees group and grants that group Viewer
			// access on the new feed's domain security; otherwise the same is done with the
			// Customers group. In both branches the group ids come from the cached properties.
			if(isAdmin == true)
			{
				InsertGroupMember(PulseEmployeeGroupId, accountID);
				InsertDomainSecurityGroup(domainSecurityID, PulseEmployeeGroupId, (int)PulseAccessLevel.Viewer);
			}
			else
			{
				// set the feed security settings.
				InsertGroupMember(PulseCustomerGroupId, accountID);
				InsertDomainSecurityGroup(domainSecurityID, PulseCustomerGroupId, (int)PulseAccessLevel.Viewer);
			}

			PulseAccountData data = new PulseAccountData();
			data.LoginID = loginID;
			data.AccountID = accountID;
			data.FeedID = domainFeedID;
			data.DomainSecurityID = domainSecurityID;
			data.InviteCode = inviteCode;

			return data;
		}

		/// <summary>
		/// Turns a pending invite into a working login. It finds the invite by Key and the login
		/// whose UserName equals the invite's email, writes the three AccountLink rows under the
		/// built-in provider, and deletes the invite. Returns the invited account id, or Guid.Empty
		/// when the Key matches no invite. If no login has that email, the link rows are still
		/// written, with Guid.Empty as the login key text.
		/// </summary>
		public Guid ActivateUser(Guid inviteCode)
		{
			PulseInvite invite = GetInviteByInviteCode(inviteCode);

			if (invite.InviteID == Guid.Empty)
			{
				return Guid.Empty;
			}

			Guid loginId = GetLoginId(invite.EmailAddress);
			InsertAccountLink("invite", loginId, invite.EmailAddress, invite.AccountID, PulseAccountProviderId);
			DeleteInvite(invite.InviteID);

			return invite.AccountID;
		}

		/// <summary>
		/// Returns the User row id, not the account id, for the first non-deleted account whose
		/// user has this email; Guid.Empty when there is none.
		/// </summary>
		public Guid GetUserId(string emailAddress)
		{
			Guid id = Guid.Empty;
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = "SELECT [User].Id FROM [User] JOIN [Account] ON [Account].Id = [User].AccountId WHERE EmailAddress = @EmailAddress AND Deleted = 0";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@EmailAddress", emailAddress);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
						}
					}
				}
			}
			return id;
		}

		/// <summary>
		/// Resolves a username and password to an account id in three steps. It encodes the
		/// password and finds a matching Login row, then finds the AccountLink whose key is that
		/// login id, then rejects deleted or disabled accounts. Any failed step returns Guid.Empty,
		/// so callers cannot tell a wrong password from a disabled account.
		/// </summary>
		public Guid GetLoginAccountCredentials(string username, string password)
		{
			string encryptedPassword = PasswordUtility.OneWayEncrypt(password);
			Guid loginId = GetLoginId(username, encryptedPassword);
			if (loginId == Guid.Empty)
			{
				return Guid.Empty;
			}

			Dictionary<string, object> loginInfo = GetLoginStatus(loginId);
			// An empty dictionary means no AccountLink carries this login id, which is the state
			// of an invited user before ActivateUser runs.
			if (loginInfo.Count == 0)
			{
				return Guid.Empty;
			}
			bool deleted = (bool)loginInfo["Deleted"];
			bool disabled = (bool)loginInfo["Disabled"];
			Guid accountId = (Guid)loginInfo["AccountId"];
			if (deleted || disabled)
			{
				return Guid.Empty;
			}
			return accountId;
		}


		/// <summary>
		/// Looks up a login by username alone, for ActivateUser where no password is available; the
		/// first matching row wins.
		/// </summary>
		private Guid GetLoginId(string username)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "SELECT Id FROM Login WHERE UserName = @UserName";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@UserName", username);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							Guid loginId = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							return loginId;
						}
					}
				}
			}
			return Guid.Empty;
		}


		/// <summary>
		/// Matches on username and the already encoded password; both must be equal for a row to
		/// come back.
		/// </summary>
		private Guid GetLoginId(string username, string password)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "SELECT Id FROM Login WHERE UserName = @UserName AND Password = @Password";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@UserName", username);
					wrapper.AddWithValue(cmd, "@Password", password);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							Guid loginId = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							return loginId;
						}
					}
				}
			}
			return Guid.Empty;
		}

		/// <summary>
		/// Returns an empty dictionary when no link is found, otherwise AccountId, Disabled and
		/// Deleted. The match is on ExternalSystemKey alone, so any link row whose key text equals
		/// the login id counts, whatever its ExternalSystem. NULL flags fall back to true, so an
		/// account with an unknown Deleted or Disabled value is treated as blocked.
		/// </summary>
		private Dictionary<string, object> GetLoginStatus(Guid loginId)
		{
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "SELECT AccountLink.AccountId, Account.Deleted, Account.Disabled FROM Account "+
						"INNER JOIN AccountLink ON Account.Id = AccountLink.AccountId "+
						"WHERE Accountlink.ExternalSystemKey = @ExternalSystemKey";
					cmd.CommandType = System.Data.CommandType.Text;
					// Bound as NVarChar because ExternalSystemKey holds the login id in the string
					// form that InsertAccountLink wrote.
					wrapper.AddWithValue(cmd, "@ExternalSystemKey", loginId.ToString(), System.Data.SqlDbType.NVarChar);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							Guid accountId = SqlHelpers.GetSafeDBValue(rdr["AccountId"], Guid.Empty);
							bool disabled = SqlHelpers.GetSafeDBValue(rdr["Disabled"], true);
							bool deleted = SqlHelpers.GetSafeDBValue(rdr["Deleted"], true);
							loginInfo.Add("AccountId", accountId);
							loginInfo.Add("Disabled", disabled);
							loginInfo.Add("Deleted", deleted);
						}
					}
				}
			}
			return loginInfo;
		}

		/// <summary>
		/// These take an account id despite their names and test membership against the cached
		/// group ids.
		/// </summary>
		public bool IsLoginInAdminGroup(Guid accountId)
		{
			return IsAccountInGroup(accountId, PulseAdministratorsGroupId);
		}

		public bool IsLoginInCustomerGroup(Guid accountId)
		{
			return IsAccountInGroup(accountId, PulseCustomerGroupId);
		}

		/// <summary>
		/// True when at least one GroupMember row pairs the account with the group and its id is
		/// not Guid.Empty.
		/// </summary>
		private bool IsAccountInGroup(Guid accountId, Guid groupId)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "SELECT Id FROM GroupMember WHERE AccountId = @AccountId AND GroupId = @GroupId";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@AccountId", accountId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@GroupId", groupId, System.Data.SqlDbType.UniqueIdentifier);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							Guid id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							return id != Guid.Empty;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Asks the System_Get_ByName procedure for a system with the name and reports true when
		/// its first row has a non-empty SystemId.
		/// </summary>
		public bool DoesSystemNameExist(string name)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "System_Get_ByName";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@Name", name, System.Data.SqlDbType.NVarChar);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							Guid id = SqlHelpers.GetSafeDBValue(rdr["SystemId"], Guid.Empty);
							return id != Guid.Empty;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Deletion is left entirely to the Page_Delete procedure.
		/// </summary>
		public bool DeletePage(Guid pageId)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "Page_Delete";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@Id", pageId, System.Data.SqlDbType.UniqueIdentifier);

					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Collects the ids that Feed_List_Children returns for the feed, skipping NULL or empty
		/// ids; an unknown feed gives an empty list.
		/// </summary>
		public List<Guid> ListFeedChildren(Guid feedId)
		{
			List<Guid> feedChildren = new List<Guid>();
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "Feed_List_Children";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						while(rdr.Read())
						{
							Guid childId = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							if (childId != Guid.Empty)
							{
								feedChildren.Add(childId);
							}
						}
					}
				}
			}
			return feedChildren;
		}

		/// <summary>
		/// Maps a feed to the account that owns it through Account_Get_ByFeedId; Guid.Empty when
		/// nothing is returned.
		/// </summary>
		public Guid GetAccountIdByFeedId(Guid feedId)
		{
			Guid accountId = Guid.Empty;
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "Account_Get_ByFeedId";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							accountId = SqlHelpers.GetSafeDBValue(rdr["AccountId"], Guid.Empty);
						}
					}
				}
			}
			return accountId;
		}

		public bool DeleteAccount(Guid accountId)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "Account_Delete";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@Id", accountId, System.Data.SqlDbType.UniqueIdentifier);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// ActivateUser calls this only after the link rows exist, so an invite is removed only
		/// once its login can work.
		/// </summary>
		public bool DeleteInvite(Guid inviteId)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "Invite_Delete";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@Id", inviteId, System.Data.SqlDbType.UniqueIdentifier);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Renames the system owned by the account, matching on AccountId, so every System row of
		/// that account gets the name.
		/// </summary>
		public bool UpdateSystemName(Guid accountId, string name)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "UPDATE [System] SET Name = @Name WHERE AccountId = @AccountId";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@AccountId", accountId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the primary filter id from FeedFilter_Get_Primary_ByFeedId, or Guid.Empty when
		/// none is returned.
		/// </summary>
		public Guid GetPrimaryFeedFilter(Guid feedId)
		{
			Guid feedFilter = Guid.Empty;
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "FeedFilter_Get_Primary_ByFeedId";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							feedFilter = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
						}
					}
				}
			}
			return feedFilter;
		}

		/// <summary>
		/// Renames only the feed row; UpdatePageName and UpdateFeedFilterNameByFeed rename the page
		/// and filters that carry the same name.
		/// </summary>
		public bool UpdateFeedName(Guid feedId, string name)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "Feed_Update_Name";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@Id", feedId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		public bool UpdateFeedFilterName(Guid feedFilterId, string name)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "UPDATE [FeedFilter] SET Name = @Name WHERE Id = @Id";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@Id", feedFilterId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Lists filter ids for a feed, skipping empty ids; a feed made by CreateUser gives four.
		/// </summary>
		public List<Guid> ListFeedFilters(Guid feedId)
		{
			List<Guid> feedFilters = new List<Guid>();
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "FeedFilter_List_ByFeed";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						while(rdr.Read())
						{
							Guid feedFilterId = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							if (feedFilterId != Guid.Empty)
							{
								feedFilters.Add(feedFilterId);
							}
						}
					}
				}
			}
			return feedFilters;
		}

		/// <summary>
		/// Loads every setting as id and value pairs in database order, with NULL values read as
		/// empty strings.
		/// </summary>
		public List<KeyValuePair<Guid, string>> GetAllSettings()
		{
			List<KeyValuePair<Guid, string>> allSettings = new List<KeyValuePair<Guid, string>>();
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "SELECT Id, [Value] FROM [Setting]";
					cmd.CommandType = System.Data.CommandType.Text;
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						while(rdr.Read())
						{
							Guid id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							string value = SqlHelpers.GetSafeDBValue(rdr["Value"], string.Empty);
							allSettings.Add(new KeyValuePair<Guid, string>(id, value));
						}
					}
				}
			}
			return allSettings;
		}

		/// <summary>
		/// Creates a fresh 2048-bit RSA key pair and returns both halves as Base64 CSP blobs; the
		/// private blob also holds the public parameters. Nothing is stored, so the caller keeps
		/// both strings.
		/// </summary>
		public static void GenerateAuthenticationKeys(out string publicKey, out string privateKey)
		{
			using (RSACryptoServiceProvider rsaCsp = new RSACryptoServiceProvider(2048))
			{
				byte[] publicKeyBlob = rsaCsp.ExportCspBlob(false);
				byte[] privateKeyBlob = rsaCsp.ExportCspBlob(true);
				publicKey = Convert.ToBase64String(publicKeyBlob);
				privateKey = Convert.ToBase64String(privateKeyBlob);
			}
		}

		/// <summary>
		/// The parameter is a feed id: every Page row attached to that feed is renamed.
		/// </summary>
		public bool UpdatePageName(Guid feedId, string name)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "UPDATE [Page] SET Name = @Name WHERE FeedId = @FeedId";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Renames every filter of the feed at once; on a CreateUser feed all four filters share
		/// the display name, so they stay in step.
		/// </summary>
		public bool UpdateFeedFilterNameByFeed(Guid feedId, string name)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "UPDATE [FeedFilter] SET Name = @Name WHERE FeedId = @FeedId";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@Name", name);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Id of the first page attached to the feed, or Guid.Empty.
		/// </summary>
		public Guid GetPageIDForFeed(Guid feedId)
		{
			Guid id = Guid.Empty;

			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();

				string queryString = "SELECT Id FROM [Page] WHERE FeedId = @FeedId";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@FeedId", feedId, System.Data.SqlDbType.UniqueIdentifier);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
						}
					}
				}
			}

			return id;
		}

		/// <summary>
		/// Reads the activities addressed to one filter, deleted ones included. Only id, creator,
		/// deleted flag, posted time and sequence are copied, and Text is not filled.
		/// ToFeedFilterId is taken from the argument, which equals the row value by the WHERE
		/// clause.
		/// </summary>
		public List<PulseActivity> GetFeedFilterActivities(Guid feedFilterId)
		{
			List<PulseActivity> activities = new List<PulseActivity>();
			using (DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				
				using (DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "SELECT * FROM Activity WHERE ToFeedFilterId = @FeedFilterId";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@FeedFilterId", feedFilterId, System.Data.SqlDbType.UniqueIdentifier);
					using (DbDataReader rdr = cmd.ExecuteReader())
					{
						while (rdr.Read())
						{
							Guid id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							Guid createdBy = SqlHelpers.GetSafeDBValue(rdr["CreatedBy"], Guid.Empty);
							bool deleted = SqlHelpers.GetSafeDBValue(rdr["Deleted"], false);
							DateTime postedUtc = SqlHelpers.GetSafeDBValue(rdr["PostedUtc"], DateTime.MinValue);
							int sequence = SqlHelpers.GetSafeDBValue(rdr["Sequence"], 0);
							var activity = new PulseActivity();
							activity.Id = id;
							activity.CreatedBy = createdBy;
							activity.Deleted = deleted;
							activity.PostedUtc = postedUtc;
							activity.Sequence = sequence;
							activity.ToFeedFilterId = feedFilterId;
							activities.Add(activity);
						}
					}
				}
			}
			return activities;
		}

		/// <summary>
		/// Searches the activities of a system feed and all its descendant feeds, limited to what
		/// the user may see and paged newest Sequence first. Returns an empty set without querying
		/// when the search text is null or whitespace. Every word must match, and a match is exact
		/// equality against WordIndex.Word, so partial words find nothing.
		/// </summary>
		public PulseActivitySet GetSystemSearchResults(Guid userId, Guid systemFeedId, string searchQuery, int pageSize, int pageIndex)
		{
			PulseActivitySet activitySet = new PulseActivitySet();

			if (string.IsNullOrWhiteSpace(searchQuery))
			{
				return activitySet;
			}

			// Splits on spaces only and drops empty pieces: "help  desk" becomes two words, while
			// tabs or newlines stay inside a word.
			string[] words = searchQuery.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);

			using(var db = CreateDatabaseWrapper())
			{
				db.Connect();
				using(var cmd = db.CreateCommand())
				{
					var query = new StringBuilder();

					// Start with child feeds, identified with a Common Table Expression.
					query.Append(";WITH ChildFeeds (Id, Level) AS (");
						// The anchor row is the system feed at level 0. The recursive part adds
						// every feed whose ParentFeedId is already in the set, so grandchildren
						// and deeper feeds are included.
						query.Append("SELECT Id, 0 AS Level FROM Feed WHERE Id = @SystemFeedId ");
						query.Append("UNION ALL ");
						query.Append("SELECT Feed.Id, Level + 1 FROM Feed INNER JOIN ChildFeeds ON Feed.ParentFeedId = ChildFeeds.Id) ");

					// Match all word indexes for the search query.
					query.Append("SELECT * FROM (");
					// ROW_NUMBER numbers matches newest first by Sequence, and COUNT(*) OVER()
					// repeats the total match count on each row. Both are computed before the
					// outer paging filter, so the count reflects all results.
					query.Append("SELECT ROW_NUMBER() OVER(ORDER BY a.Sequence DESC) as RowNum, COUNT(*) OVER() as TotalRecords, ");
					query.Append("a.Id, f.FeedId, f.Name as FeedName, a.CreatedBy, u.FirstName, u.LastName, a.PostedUtc, a.Sequence, a.[Text], a.ToFeedFilterId, t.TopicPath ");
					query.Append("FROM Activity AS a ");
					// The filter join supplies the feed id and name and the User join the author's
					// names, so activities whose creator has no User row drop out. The next join
					// escapes any ] in the feedback database name by doubling it; being a LEFT
					// JOIN, it keeps activities with no Topic, leaving TopicPath NULL.
					query.Append("INNER JOIN FeedFilter f on f.Id = a.ToFeedFilterId ");
					query.Append("INNER JOIN [User] u on u.AccountId = a.CreatedBy ");
					// At the moment, assume if we're running the pulse SDK that we're also running the feedback SDK
					query.Append("LEFT JOIN [" + (mFeedbackDatabase ?? string.Empty).Replace("]", "]]") + "].[dbo].[Topic] t on t.PulseId = f.FeedId ");
					query.Append("WHERE a.Deleted = 0 ");

					// The child feeds associated with the parent feed id.
					query.Append("AND EXISTS (SELECT FeedFilter.Id FROM ChildFeeds c INNER JOIN FeedFilter ON FeedFilter.FeedId = c.Id WHERE FeedFilter.Id = a.ToFeedFilterId) ");

					// Make sure there are search words that match each Activity's indexes.
					for (int i = 0; i < words.Length; i++) 
					{
						// One EXISTS per word, joined by AND, with parameters numbered from 1 to
						// match the binding loop below: two words give @Word1 and @Word2.
						query.Append(string.Format(
							"AND EXISTS (SELECT WordIndexId FROM ActivityWordIndex INNER JOIN WordIndex ON WordIndex.Id = ActivityWordIndex.WordIndexId " +
							"WHERE ActivityId = a.Id AND Word = @Word{0}) ", 
							i + 1));
					}

					// Visibility test: the activity's filter must share a domain security with the
					// user, either directly through DomainSecurityAccount or through a group the
					// user belongs to via DomainSecurityGroup. Access level is not checked; any
					// grant qualifies.
					query.Append("AND EXISTS (SELECT AccountId ");
					query.Append("FROM DomainSecurityAccount INNER JOIN FeedFilter ON FeedFilter.DomainSecurityId = DomainSecurityAccount.DomainSecurityId ");
					query.Append("WHERE FeedFilter.Id = a.ToFeedFilterId AND @CurrentAccountId = DomainSecurityAccount.AccountId ");
					query.Append("UNION SELECT AccountId ");
					query.Append("FROM DomainSecurityGroup INNER JOIN FeedFilter ON FeedFilter.DomainSecurityId = DomainSecurityGroup.DomainSecurityId ");
					query.Append("INNER JOIN GroupMember ON GroupMember.GroupId = DomainSecurityGroup.GroupId ");
					query.Append("WHERE FeedFilter.Id = a.ToFeedFilterId AND @CurrentAccountId = GroupMember.AccountId) ");
					query.Append(") AS Results ");

					// Search suggestion tool doesn't paginate so return all results.
					if (pageSize > 0)
					{
						// pageIndex is zero-based: pageSize 10 and pageIndex 2 keep RowNum 21
						// through 30. A pageSize of zero or less skips this clause and returns
						// every match.
						query.Append("WHERE RowNum > (@PageIndex * @PageSize) and RowNum <= ((@PageIndex + 1) * @PageSize)");
					}

					cmd.CommandText = query.ToString();
					cmd.CommandType = System.Data.CommandType.Text;

					// PageSize and PageIndex are bound even when the paging clause is left out,
					// which leaves them unreferenced.
					db.AddWithValue(cmd, "@PageSize", pageSize);
					db.AddWithValue(cmd, "@PageIndex", pageIndex);
					db.AddWithValue(cmd, "@SystemFeedId", systemFeedId, System.Data.SqlDbType.UniqueIdentifier);
					db.AddWithValue(cmd, "@CurrentAccountId", userId, System.Data.SqlDbType.UniqueIdentifier);
					for(int i = 0; i < words.Length; i++)
					{
						db.AddWithValue(cmd, string.Format("@Word{0}", i + 1), words[i]);
					}

					using (var rdr = cmd.ExecuteReader())
					{
						while(rdr.Read())
						{
							Guid id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
							Guid createdBy = SqlHelpers.GetSafeDBValue(rdr["CreatedBy"], Guid.Empty);
							string firstName = SqlHelpers.GetValueString(rdr["FirstName"]);
							string lastName = SqlHelpers.GetValueString(rdr["LastName"]);
							DateTime postedUtc = SqlHelpers.GetSafeDBValue(rdr["PostedUtc"], DateTime.MinValue);
							int sequence = SqlHelpers.GetSafeDBValue(rdr["Sequence"], 0);
							string text = SqlHelpers.GetValueString(rdr["Text"]);
							Guid toFeedFilterId = SqlHelpers.GetSafeDBValue(rdr["ToFeedFilterId"], Guid.Empty);
							Guid feedId = SqlHelpers.GetSafeDBValue(rdr["FeedId"], Guid.Empty);
							string feedName = SqlHelpers.GetValueString(rdr["FeedName"]);
							int totalRecords = SqlHelpers.GetSafeDBValue(rdr["TotalRecords"], 0);
							string feedUrl = SqlHelpers.GetValueString(rdr["TopicPath"]);

							// Builds the display name from whichever parts exist: Ann and Lee give
							// "Ann Lee", and a missing first name gives just the last name, or the
							// reverse.
							string displayName = string.IsNullOrEmpty(firstName) ? lastName : string.IsNullOrEmpty(lastName) ? firstName : firstName + " " + lastName;
							PulseActivity activity = new PulseActivity { Id = id, CreatedBy = createdBy, CreatedByDisplayName = displayName, 
								PostedUtc = postedUtc, Sequence = sequence, ToFeedFilterId = toFeedFilterId, FeedId = feedId, FeedName = feedName,
								FeedUrl = feedUrl, Text = text };
							activitySet.Activities.Add(activity);
							// Every row carries the same total, so the last assignment stands;
							// with no rows TotalRecords keeps its initial value.
							activitySet.TotalRecords = totalRecords;
						}
					}
				}
			}

			return activitySet;
		}

		/// <summary>
		/// Moves rows from the old filter to the new one, deliveries first and then activities. It
		/// is one-way despite its name: rows already on the new filter are untouched and nothing
		/// moves back. Each update runs on its own connection without a transaction.
		/// </summary>
		public void SwapActivityFeedFilters(Guid newFeedFilterID, Guid oldFeedFilterID)
		{
			UpdateActivityDeliveryFeedFilterIds(newFeedFilterID, oldFeedFilterID);
			UpdateActivityFeedFilterIds(newFeedFilterID, oldFeedFilterID);
		}

		private bool UpdateActivityDeliveryFeedFilterIds(Guid newFeedFilterID, Guid oldFeedFilterID)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "UPDATE [ActivityDelivery] SET FeedFilterId = @NewId WHERE FeedFilterId = @OldId";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@NewId", newFeedFilterID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@OldId", oldFeedFilterID, System.Data.SqlDbType.UniqueIdentifier);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		private bool UpdateActivityFeedFilterIds(Guid newFeedFilterID, Guid oldFeedFilterID)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "UPDATE [Activity] SET ToFeedFilterId = @NewId WHERE ToFeedFilterId = @OldId";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@NewId", newFeedFilterID, System.Data.SqlDbType.UniqueIdentifier);
					wrapper.AddWithValue(cmd, "@OldId", oldFeedFilterID, System.Data.SqlDbType.UniqueIdentifier);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Counts membership rows of non-deleted accounts in the group; the LEFT JOINs to System
		/// and User remove no rows.
		/// </summary>
		private int GetGroupMemberCount(Guid groupID)
		{
			int count = 0;
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				string queryString = @"SELECT COUNT(1) as 'Count'
from [GroupMember] 
	inner join [Account] A on A.Id = GroupMember.AccountId 
	left join [System] S on S.AccountId = A.Id 
	left join [User] U on U.AccountId = A.Id 
Where GroupID = @GroupID and A.Deleted = 0";
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString;
					wrapper.AddWithValue(cmd, "@GroupID", groupID, System.Data.SqlDbType.UniqueIdentifier);
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.Read())
						{
							count = SqlHelpers.GetSafeDBValue(rdr["Count"], 0);
						}
					}
				}
			}
			return count;
		}

		/// <summary>
		/// Splits non-deleted users into internal and external by the groups they belong to. Per
		/// account, MAX gives 1 if any of its groups may view public content, so an account in one
		/// group flagged 0 and another flagged 1 counts as internal. COUNT(NULLIF(x, 0)) counts the
		/// 1s and COUNT(NULLIF(x, 1)) the 0s. Accounts with no membership or no User row are not
		/// counted, and an aggregate without GROUP BY yields one row.
		/// </summary>
		public PulseUserCount GetUserCount()
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = @"SELECT COUNT(NULLIF(CanViewPublicContent, 0)) as InternalUserCount,
COUNT(NULLIF(CanViewPublicContent, 1)) as ExternalUserCount
FROM (
	SELECT u.AccountId, MAX(CAST(g.CanViewPublicContent AS int)) as CanViewPublicContent 
	FROM [GroupMember] m
		JOIN [Group] g ON m.GroupId = g.Id
		JOIN [User] u ON u.AccountId = m.AccountId
		JOIN [Account] a ON a.Id = u.AccountId
	where a.Deleted = 0
	group by u.AccountId
) t";

					using (DbDataReader rdr = cmd.ExecuteReader())
					{
						if (rdr.Read())
						{
							return new PulseUserCount
							{
								ExternalUserCount = SqlHelpers.GetSafeDBValue(rdr["ExternalUserCount"], 0),
								InternalUserCount = SqlHelpers.GetSafeDBValue(rdr["InternalUserCount"], 0),
							};
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Without groupID the query returns one row per membership, so a user in three groups
		/// appears three times, and the dictionary keeps the first row per User id. Deleted
		/// accounts and users whose first name is Anonymous are excluded.
		/// </summary>
		public List<PulseUser> GetPulseUsers(Guid? groupID = null)
		{
			Dictionary<Guid, PulseUser> users = new Dictionary<Guid, PulseUser>();
			StringBuilder queryString = new StringBuilder();
			queryString.Append(@"
SELECT U.Id, U.FirstName, U.LastName, U.EmailAddress FROM [GroupMember] 
INNER JOIN [Account] A on A.Id = GroupMember.AccountId 
INNER JOIN [User] U on U.AccountId = A.Id 
WHERE ");
			if(groupID != null)
			{
				queryString.Append("GroupID = @GroupID AND ");
			}
			queryString.Append(@"
A.Deleted = 0 AND U.FirstName <> 'Anonymous'");

			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = queryString.ToString();
					cmd.CommandType = System.Data.CommandType.Text;
					if(groupID != null)
					{
						wrapper.AddWithValue(cmd, "@GroupID", groupID.Value, System.Data.SqlDbType.UniqueIdentifier);
					}
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.HasRows)
						{
							while(rdr.Read())
							{
								Guid id = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty);
								if (!users.ContainsKey(id))
								{
									var user = new PulseUser()
									{
										Id = id,
										FirstName = SqlHelpers.GetSafeDBValue(rdr["FirstName"], string.Empty),
										LastName = SqlHelpers.GetSafeDBValue(rdr["LastName"], string.Empty),
										EmailAddress = SqlHelpers.GetSafeDBValue(rdr["EmailAddress"], string.Empty),
									};
									users.Add(id, user);
								}
							}
						}
					}
				}
			}

			var sortedUsers = users.Values.ToList();
			// Sorted by first name with string.CompareTo, which is culture-sensitive; List.Sort
			// gives users with equal first names no defined relative order.
			sortedUsers.Sort((a, b) => { return a.FirstName.CompareTo(b.FirstName); });
			return sortedUsers;
		}

		/// <summary>
		/// Lists all groups except the one named Anonymous, in database order.
		/// </summary>
		public List<PulseGroup> GetPulseGroups()
		{
			List<PulseGroup> groups = new List<PulseGroup>();
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "SELECT Id, Name, IsSystem FROM [Group] WHERE Name <> 'Anonymous'";
					cmd.CommandType = System.Data.CommandType.Text;
					using(DbDataReader rdr = cmd.ExecuteReader())
					{
						if(rdr.HasRows)
						{
							while(rdr.Read())
							{
								PulseGroup group = new PulseGroup()
								{
									ID = SqlHelpers.GetSafeDBValue(rdr["Id"], Guid.Empty),
									Name = SqlHelpers.GetSafeDBValue(rdr["Name"], string.Empty),
									IsSystem = SqlHelpers.GetSafeDBValue(rdr["IsSystem"], false),
								};
								groups.Add(group);
							}
						}
					}
				}
			}
			return groups;
		}

		/// <summary>
		/// Names of systems whose account is not deleted and is not the single account id fixed in
		/// the join condition; empty names are skipped.
		/// </summary>
		public List<string> GetPulseSystemNames()
		{
			List<string> names = new List<string>();
			using (DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using (DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = @"SELECT S.Name FROM [System] S
                                        INNER JOIN [Account] A ON A.ID <> '{92AE1FDC-4536-4F54-9ABC-F7FD689259B0}' AND A.Id = S.AccountId AND A.Deleted = 0";
					cmd.CommandType = System.Data.CommandType.Text;
					using (DbDataReader rdr = cmd.ExecuteReader())
					{
						if (rdr.HasRows)
						{
							while (rdr.Read())
							{
								string name = SqlHelpers.GetSafeDBValue(rdr["Name"], string.Empty);
								if(!string.IsNullOrEmpty(name))
								{
									names.Add(name);
								}
							}
						}
					}
				}
			}
			return names;
		}

		/// <summary>
		/// Writes the password value as given to every Login row with that user name.
		/// GetLoginAccountCredentials matches it only if it is already in the
		/// PasswordUtility.OneWayEncrypt form.
		/// </summary>
		public bool UpdateLoginPassword(string userName, string password)
		{
			using(DatabaseWrapper wrapper = CreateDatabaseWrapper())
			{
				wrapper.Connect();
				using(DbCommand cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "UPDATE Login SET Password = @Password WHERE UserName = @UserName";
					cmd.CommandType = System.Data.CommandType.Text;
					wrapper.AddWithValue(cmd, "@UserName", userName);
					wrapper.AddWithValue(cmd, "@Password", password);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		/// <summary>
		/// Reads the client-access setting stored under PulseGuids.smPulseEnableClientAccess and
		/// converts its Setting value with Convert.ToBoolean.
		/// </summary>
		public bool GetCustomerGroupsEnabled()
		{
			PulseSetting setting = GetPulseSetting(PulseGuids.smPulseEnableClientAccess);
			return Convert.ToBoolean(setting.Setting);
		}

		/// <summary>
		/// Calls GetAdminGroup directly rather than the cached property, so each call queries the
		/// group id. A missing group yields Guid.Empty, which is non-null and so still applied as a
		/// filter. Blank and whitespace-only addresses are dropped.
		/// </summary>
		public List<string> GetAdminGroupEmails()
		{
			List<PulseUser> administrators = GetPulseUsers(GetAdminGroup());
			List<string> emails = new List<string>();
			foreach(var admin in administrators)
			{
				if(!string.IsNullOrWhiteSpace(admin.EmailAddress))
				{
					emails.Add(admin.EmailAddress);
				}
			}
			return emails;
		}
	}
}
