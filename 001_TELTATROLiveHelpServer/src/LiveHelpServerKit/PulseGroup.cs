/*
 * Plain holder for a group's ID, Name and IsSystem flag.
 */
using System;

namespace TELTATRO.LiveHelpServerKit
{
	public class PulseGroup
	{
		public Guid ID
		{
			get;
			set;
		}
		public string Name
		{
			get;
			set;
		}
		public bool IsSystem
		{
			get;
			set;
		}
	}
}
