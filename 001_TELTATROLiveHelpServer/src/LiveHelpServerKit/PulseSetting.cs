/*
 * Holds one stored setting keyed by a Guid, together with its modification time and version
 * number; PulseEmailController reads only its Setting text and treats a null instance or an empty
 * Setting as missing.
 */
namespace TELTATRO.LiveHelpServerKit
{
	using System;
    
	public class PulseSetting
	{
		
		#region Fields
		private Guid mId;
		
		private string mSetting;
		
		private System.DateTime mModified;
		
		private int mVersion;
		#endregion
		#region Constructors
		/// <summary>
		/// Stores the four values as given, with no validation.
		/// </summary>
		public PulseSetting(Guid id, string setting, System.DateTime modified, int version)
		{
			mId = id;
			mSetting = setting;
			mModified = modified;
			mVersion = version;
		}
		#endregion
		#region Accessors
		public Guid Id
		{
			get
			{
				return mId;
			}
			set
			{
				mId = value;
			}
		}
		
		public string Setting
		{
			get
			{
				return mSetting;
			}
			set
			{
				mSetting = value;
			}
		}
		
		public System.DateTime Modified
		{
			get
			{
				return mModified;
			}
			set
			{
				mModified = value;
			}
		}
		
		public int Version
		{
			get
			{
				return mVersion;
			}
			set
			{
				mVersion = value;
			}
		}
		#endregion
	}
}
