/*
 * Plain holder tying an invite ID and InviteCode to an account and email address.
 */
using System;

namespace TELTATRO.LiveHelpServerKit
{
	public class PulseInvite
	{
		public Guid InviteID
		{
			get;
			set;
		}

		public Guid AccountID
		{
			get;
			set;
		}

		public Guid InviteCode
		{
			get;
			set;
		}

		public string EmailAddress
		{
			get;
			set;
		}
	}
}
