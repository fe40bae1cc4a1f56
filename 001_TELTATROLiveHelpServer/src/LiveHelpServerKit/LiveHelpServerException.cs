using TELTATRO.CoreKit;
using TELTATRO.LiveHelpCommonKit;

namespace TELTATRO.LiveHelpServerKit
{
	/// <summary>An exception specific to the Feedback Server.</summary>
	/// <remarks>You typically throw this exception is response to a fatal error.</remarks>
	public class LiveHelpServerException : LogEntryException
	{
		/// <summary>
		/// Only the (msg, code) constructor sets this. Every other constructor leaves Code at the
		/// enum's default value.
		/// </summary>
		private LiveHelpExceptionCode mCode;

		#region Public Instance Constructors

		/// <summary>Should only be used for deserialization.</summary>
		/// <param name="e"></param>
		public LiveHelpServerException(LogEntry e) : base(e) { }

		/// <summary>Initialize a new instance of this exception with the specified message parameter.</summary>
		/// <param name="msg">The detailed diagnostic message.</param>
		public LiveHelpServerException(string msg) : base(new LogEntry("LiveHelp LiveHelpServerController", msg)) { }

		/// <summary>Initialize a new instance of this exception with the specified message parameter.</summary>
		/// <param name="msg">The detailed diagnostic message.</param>
		/// <param name="code">The code sent back to the client.</param>
		public LiveHelpServerException(string msg, LiveHelpExceptionCode code)
			: base(new LogEntry("LiveHelp LiveHelpCommonController", msg))
		{
			// This is the value Code reports back to the client. It is not part of the LogEntry
			// passed to the base class.
			this.mCode = code;
		}

		/// <summary>Initialize a new instance of this exception with the specified message parameter.</summary>
		/// <param name="subsystem">The subsystem where this error occurred.</param>
		/// <param name="msg">The detailed diagnostic message.</param>
		public LiveHelpServerException(string subsystem, string msg) : base(new LogEntry(subsystem, msg)) { }

		#endregion

		#region Public Instance Properties

		/// <summary>The exception code.</summary>
		public LiveHelpExceptionCode Code { get { return this.mCode; } }

		#endregion
	}
}
