/*
 * Keeps one trial's record as attributes of an XML element named after the trial, under a shared
 * root element. The constructor loads the file or starts a new document, then finds or adds the
 * trial's element; the properties read and write that element in memory only, and nothing reaches
 * disk until Save.
 */
using System;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>The Pulse trial data file: one element per trial name holding when the trial started,
    /// whether it was ended and the last computed days left (to notice a clock turned back).</summary>
    public class PulseTrialDataFile
    {
        private readonly Url mPath;
        private readonly XmlDocument mDocument = new XmlDocument();
        private readonly XmlElement mTrial;

        public PulseTrialDataFile(Url path, string trialName)
        {
            mPath = path;
            if (path.DoesFileExist())
            {
                mDocument.Load(path.ToFileSystemPath());
            }
            else
            {
                mDocument.AppendChild(mDocument.CreateElement("PulseTrialData"));
            }
            mTrial = mDocument.DocumentElement[trialName];
            if (mTrial == null)
            {
                mTrial = (XmlElement)mDocument.DocumentElement.AppendChild(mDocument.CreateElement(trialName));
                // A new element gets int.MaxValue so LastDayLeft can be read at once; a loaded
                // element without this attribute makes the getter's int.Parse throw.
                LastDayLeft = int.MaxValue;
            }
        }

        public DateTime TrialStarted
        {
            // Stored as DateTime ticks; a missing attribute reads as DateTime.MinValue.
            get { return mTrial.HasAttribute("TrialStarted") ? new DateTime(long.Parse(mTrial.GetAttribute("TrialStarted"))) : DateTime.MinValue; }
            set { mTrial.SetAttribute("TrialStarted", value.Ticks.ToString()); }
        }

        public bool EndedKey
        {
            // bool.ToString writes "True" or "False"; a missing attribute gives an empty string,
            // so false.
            get { return mTrial.GetAttribute("EndedKey") == "True"; }
            set { mTrial.SetAttribute("EndedKey", value.ToString()); }
        }

        public int LastDayLeft
        {
            get { return int.Parse(mTrial.GetAttribute("LastDayLeft")); }
            set { mTrial.SetAttribute("LastDayLeft", value.ToString()); }
        }

        public IUrl SourceUrl { get { return mPath; } }

        public void Save()
        {
            // The folder is created first so a first save into a missing folder succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(mPath.ToFileSystemPath()));
            mDocument.Save(mPath.ToFileSystemPath());
        }
    }
}
