using System;
using B3.InstallFeedbackServerKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.SqlKit;

namespace B3.LiveHelpInstallerKit
{
    /// <summary>Creates, uninstalls and fills the Pulse database of a Pulse server.</summary>
    public class PulseDatabaseCreator
    {
        public PulseDatabaseCreator()
        {
            // Each creator logs through its own context unless a caller replaces it.
            ExecContext = new ExecContext();
        }

        public string DatabaseName { get; set; }

        public string ServerName { get; set; }

        public string SqlUsername { get; set; }

        public string SqlPassword { get; set; }

        public ExecContext ExecContext { get; set; }

        /// <summary>Creates the Pulse database with its schema, seed rows and a new authentication key pair.</summary>
        public void Install()
        {
            ExecContext.LogStandard(string.Format("Creating the Pulse database {0}", DatabaseName));
            SqlHelpers.CreateDatabase(ServerName, DatabaseName, SqlUsername, SqlPassword);
            // Reads the schema from the same resources Database folder as the Feedback scripts.
            SqlHelpers.ExecuteScript(ServerName, DatabaseName, SqlUsername, SqlPassword, DatabaseCreator.ReadScript("Pulse.sql"));

            string publicKey, privateKey;
            // Every Install makes a new key pair, so two installed databases never share keys from
            // this step. The keys are stored only after the schema script has run.
            PulseDatabaseController.GenerateAuthenticationKeys(out publicKey, out privateKey);
            PulseDatabaseController pulseDB = new PulseDatabaseController(ServerName, DatabaseName, SqlUsername, SqlPassword);
            pulseDB.UpdatePulseSetting(PulseGuids.smPulseAuthenticationKey, publicKey);
            pulseDB.UpdatePulseSetting(PulseGuids.smPulseAuthenticationPrivateKey, privateKey);
        }

        /// <summary>Takes the Pulse database out of this installation.</summary>
        /// <param name="keepData">True keeps the database and its data on the server for a later import; false drops it.</param>
        public void Uninstall(bool keepData)
        {
            // With keepData false the drop runs without an existence check. With true the only
            // effect is the existence check, and a missing database throws.
            if (!keepData)
            {
                SqlHelpers.DropDatabase(ServerName, DatabaseName, SqlUsername, SqlPassword);
            }
            else if (!SqlHelpers.DatabaseExists(ServerName, DatabaseName, SqlUsername, SqlPassword))
            {
                throw new InvalidOperationException(string.Format("The database {0} does not exist on {1}.", DatabaseName, ServerName));
            }
        }

        /// <summary>Turns the Feedback data imported into the Feedback database into Pulse data.</summary>
        public bool ImportData(DatabaseCreator feedbackDatabase)
        {
            // Reads from the Feedback database named by the given creator. Its data must already
            // be there, for example from DatabaseCreator.ImportData.
            FeedbackConversionController converter = new FeedbackConversionController(feedbackDatabase.ServerName, feedbackDatabase.DatabaseName,
                feedbackDatabase.Username, feedbackDatabase.Password, ServerName, DatabaseName, SqlUsername, SqlPassword);
            // The conversion logs to the same place as this creator.
            converter.ExecContext = ExecContext;
            converter.Import();
            // Always true. A failure shows only as an exception from Import.
            return true;
        }
    }
}
