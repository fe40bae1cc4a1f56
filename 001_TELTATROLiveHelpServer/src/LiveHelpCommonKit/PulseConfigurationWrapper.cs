/*
 * Reads five boolean flags from the root element's attributes of a configuration XmlDocument,
 * parsing them again on every property read.
 */
using System.Xml;

namespace TELTATRO.LiveHelpCommonKit
{
    /// <summary>Reads the &lt;TorbeTraPulseConfiguration&gt; document made by GetPulseConfiguration.</summary>
    public class PulseConfigurationWrapper
    {
        private XmlElement mRoot;

        public PulseConfigurationWrapper(XmlDocument doc) { mRoot = doc.DocumentElement; }

        public bool IsInTrial { get { return Get("InTrial"); } }

        public bool TrialStatus { get { return Get("TrialStatus"); } }

        public bool IsSubscriptionType { get { return Get("IsSubscriptionType"); } }

        public bool SubscriptionKeyStatus { get { return Get("SubscriptionKeyStatus"); } }

        public bool ActivationStatus { get { return Get("ActivationStatus"); } }

        private bool Get(string attribute)
        {
            bool value;
            // A missing attribute gives an empty string, so TryParse fails and the result is
            // false; "True" or "true" gives true, while "1" or "yes" gives false.
            return bool.TryParse(mRoot.GetAttribute(attribute), out value) && value;
        }
    }
}
