/*
 * Verifies product keys. Old-type keys are checked by DSA signature, first against the full public
 * key and then against the evaluation key; an evaluation match is rejected once its end date has
 * passed. Other keys are checked by the license controller, which is taken lazily from the shared
 * application or created standalone.
 */
using System;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LicensingKeyKit;
using TELTATRO.LicensingKit;

namespace TELTATRO.LiveHelpServerKit
{
	public class LiveHelpServerLicenseController : Controller
	{
		private DsaKeyManager mKeyManager = new DsaKeyManager();
		private IUrl mPublicKey;
		private IUrl mEvalPublicKey;
		/// <summary>
		/// Set only by the two-argument constructor and passed to VerifyLiveHelpKey for new-type
		/// keys.
		/// </summary>
		private bool mIsMadCapMode;
		private ILicenseController mLicenseController;
		
		public LiveHelpServerLicenseController()
		{
			mEvalPublicKey = new Url("resources:License/NotForResale/Public.xml");
			mPublicKey = new Url("resources:License/FeedbackServerAdmin/Public.xml");
		}

		public LiveHelpServerLicenseController(string requestUrl, bool isTorbeTraMode) : this()
		{
			mIsMadCapMode = isTorbeTraMode;
		}
		
		public IUrl PublicKey
		{
			get { return mPublicKey; }
			set { mPublicKey = value; }
		}
		public IUrl EvalPublicKey
		{
			get { return mEvalPublicKey; }
			set { mEvalPublicKey = value; }
		}

		public bool VerifyUserKey(string uiKey)
		{
			bool encryptedVersion = false;
			return VerifyUserKey(uiKey, out encryptedVersion);
		}

		/// <summary>
		/// A null or empty key fails. isEvalKey is reported even when the result is false.
		/// </summary>
		public bool VerifyUserKey(string uiKey, out bool isEvalKey)
		{
			isEvalKey = false;

			if (string.IsNullOrEmpty(uiKey))
			{
				return false;
			}

			if (LicenseController.IsOldKeyType(uiKey))
			{
				// The key manager gets the current ExecContext before each use.
				mKeyManager.ExecContext = ExecContext;
				bool isKeyValid = mKeyManager.VerifyUserKey(mPublicKey, uiKey);

				if (!isKeyValid)
				{ 
					isKeyValid = mKeyManager.VerifyUserKey(mEvalPublicKey, uiKey);
					if (isKeyValid)
					{
						// This eval is a DSA eval and so handle it accordingly.
						isEvalKey = true;

						DateTime endDate = mKeyManager.GetKeyEndDate(uiKey);
						// An end date on or before now fails verification even though the
						// signature is valid, and isEvalKey stays true.
						if (endDate <= DateTime.Now)
						{
							return false;
						}
					}
				}

				return isKeyValid;
			}
			else
			{
				isEvalKey = LicenseController.IsEvaluationKey(uiKey);
				return LicenseController.VerifyLiveHelpKey(uiKey, mIsMadCapMode);
			}

		}

		/// <summary>
		/// Only old-type keys have a stored end date; null and other keys return the current time.
		/// </summary>
		public DateTime GetKeyEndDate(string uiKey)
		{
			if ((uiKey != null) && LicenseController.IsOldKeyType(uiKey))
			{
				mKeyManager.ExecContext = ExecContext;
				return mKeyManager.GetKeyEndDate(uiKey);
			}
			else
			{
				return DateTime.Now;
			}
		}
		
		/// <summary>
		/// Created on first access and cached for later calls.
		/// </summary>
		public ILicenseController LicenseController
		{
			get
			{
				if (mLicenseController == null)
				{
					if (TELTATRO.AppKit.Application.Shared == null)
					{
						mLicenseController = new LicenseController(null, false, null);
					}
					else
					{
						mLicenseController = Application.Shared.LicenseController;
					}
				}
				return mLicenseController;
			}
		}
	}
}
