using System;
using System.Linq;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// This class use to save all the Pulse information.
    /// </summary>
    public static class PulseGuids
    {
        /// <summary>
        /// Pulse URL system ID.
        /// </summary>
        public static readonly Guid smPulseUrl = new System.Guid("D731938F-B87F-4E2C-BDF9-5F4A714EF3A1");

        /// <summary>
        /// Pulse system entity ID.
        /// </summary>
        public static readonly Guid smPulseSystemEntity =
            new System.Guid("CECCF37C-CB33-45BE-9B67-A577218D882C");

        /// <summary>
        /// Pulse SMTP server ID.
        /// </summary>
        public static readonly Guid smPulseSmtpServer =
            new System.Guid("4C55DE0B-2AE6-4AAA-9B75-C59E6B61BB56");

        /// <summary>
        /// Pulse SMTP user name ID.
        /// </summary>
        public static readonly Guid smPulseSmtpUsername =
            new System.Guid("FFF20598-8CEE-491D-A560-B0B8DDEFC942");

        /// <summary>
        /// Pulse SMTP password ID.
        /// </summary>
        public static readonly Guid smPulseSmtpPassword =
            new System.Guid("9C91DC73-A6B1-4970-B3E9-FBF65785187B");

        /// <summary>
        /// Pulse SMTP port ID.
        /// </summary>
        public static readonly Guid smPulseSmtpPort =
            new System.Guid("300E8B9C-494B-4E7D-962A-1DA5B01C4E0B");

        /// <summary>
        /// Pulse SMTP SSL enable ID.
        /// </summary>
        public static readonly Guid smPulseSmtpEnableSsl =
            new System.Guid("{66AD20E9-E4C2-4FCF-B460-579B2A239C86}");

        /// <summary>
        /// Pulse email notification configuration.
        /// </summary>
        public static readonly Guid smPulseEmailNotificationConfig =
            new System.Guid("88CE117F-23CB-40F7-B269-E0EB70E5DC3B");

        /// <summary>
        /// Pulse authentication key.
        /// </summary>
        public static readonly Guid smPulseAuthenticationKey =
            new System.Guid("{2D8719E9-B863-471B-8AA1-97204897C548}");

        /// <summary>
        /// Pulse authentication private key.
        /// </summary>
        public static readonly Guid smPulseAuthenticationPrivateKey =
            new System.Guid("{1E46EBB1-97F9-499F-B0CD-FE7D43D79DAE}");

        /// <summary>
        /// Pulse web client allow access from Live Help online web client.
        /// </summary>
        public static readonly Guid smPulseEnableClientAccess =
            new System.Guid("{03E3CBB5-EB0E-4FF3-8F6A-15AEE4DBEB3F}");
    }
}
