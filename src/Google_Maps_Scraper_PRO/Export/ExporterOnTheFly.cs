/*
 * Runs export rounds on a background thread, and in Stop, against one MySQL connection that only
 * this class opens and closes. Start connects under ExportRoundLock before starting the thread.
 * The thread wakes every five seconds and runs a round under the same lock, so a round never
 * overlaps another round or a Stop. Stop raises the flag, waits up to a minute for the thread,
 * then runs one last round and closes the connection. Connection and ExportedOrganizations are
 * touched only inside that lock. A listing leaves the candidate set only after its transaction
 * commits or it is found in the table already.
 */
using CaldaTix.DBConnect;
using Google_Maps_Scraper_PRO.Common;
using Google_Maps_Scraper_PRO.ORM;
using Google_Maps_Scraper_PRO.Scraper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Google_Maps_Scraper_PRO.Export
{
    /// <summary>
    /// Exports a run's scraped listings and their reviews to MySQL while the run goes on. Every few
    /// seconds each listing of the project's ScrapedOrganizationsBuffer that is not exported yet is
    /// inserted; a listing whose insert failed is tried again at the next round.
    /// </summary>
    public class ExporterOnTheFly
    {
        /// <summary>
        /// The thread sleeps in 100 ms steps, so 5 seconds is 50 steps, and a stop is noticed
        /// within about 100 ms rather than after a whole round's wait.
        /// </summary>
        private const int ExportRoundSeconds = 5;
        /// <summary>
        /// Only OrganizationGMapsId and OrganizationGUID use this length; both are cut to 255
        /// characters before binding, and every other text value is cut to 16000.
        /// </summary>
        private const int IdColumnLength = 255;
        private const int TextColumnLength = 16000;
        /// <summary>
        /// Evaluates to "VARCHAR(255) NULL", shared by the id columns of both tables.
        /// </summary>
        private static readonly string IdColumnType = string.Format("VARCHAR({0}) NULL", IdColumnLength);

        private GMapsScraper ScraperLink { get; set; }
        /// <summary>
        /// Read through the scraper on each access, so it always gives the settings of whatever
        /// project is ActualScrapingProject at that moment.
        /// </summary>
        private GMapsScraperProperties ExportProperties { get { return ScraperLink.ActualScrapingProject.ProjectScraperProperties; } }
        /// <summary>
        /// A null prefix gives tables named plainly "organizations" and "reviews"; a prefix "gm_"
        /// gives "gm_organizations" and "gm_reviews".
        /// </summary>
        private string TablesPrefix { get { return ExportProperties.ExportOnTheFly_MySQLTablesPrefix ?? ""; } }

        /// <summary>
        /// Null whenever no connection is open: before Start, after a failed Connect, after a
        /// broken connection is dropped and after Stop.
        /// </summary>
        private MySqlConnection Connection;
        private Thread ExportThread;
        private volatile bool IsStopped = false;
        /// <summary>
        /// Held by a round, so that Stop's last round does not run beside the thread's.
        /// </summary>
        private readonly object ExportRoundLock = new object();
        /// <summary>
        /// Listings inserted, or found in the table and skipped, during this exporter's life; it
        /// uses the type's own equality. A listing whose insert threw is not added here, so the
        /// next round offers it again.
        /// </summary>
        private readonly HashSet<GMapsScrapedOrganization> ExportedOrganizations = new HashSet<GMapsScrapedOrganization>();

        /// <summary>
        /// Keeps only the scraper; nothing connects until Start.
        /// </summary>
        public ExporterOnTheFly(GMapsScraper ScraperLink)
        {
            this.ScraperLink = ScraperLink;
        }

        /// <summary>
        /// A failed connection here is not fatal, because every round calls Connect again before it
        /// exports.
        /// </summary>
        public void Start()
        {
            lock (ExportRoundLock) { Connect(); }
            ExportThread = new Thread(ExportThreadBody);
            // A background thread does not keep the process alive if the window closes while a
            // round is sleeping.
            ExportThread.IsBackground = true;
            ExportThread.Start();
        }

        /// <summary>
        /// Exports what is left, ends the thread and closes the connection.
        /// </summary>
        public void Stop()
        {
            IsStopped = true;
            // If the thread is still busy after 60 seconds, the lock below still waits for its
            // round to end before the final round starts.
            if (ExportThread != null) { ExportThread.Join(TimeSpan.FromSeconds(60)); }
            lock (ExportRoundLock)
            {
                // Listings added since the thread's last round would otherwise never be exported.
                ExportNewOrganizations();
                if (Connection != null)
                {
                    Connection.Close();
                    Connection = null;
                }
            }
        }

        /// <summary>
        /// Ends on Stop's flag or on the application-wide shutdown flag, whichever is seen first.
        /// </summary>
        private void ExportThreadBody()
        {
            while (!IsStopped && !CommonController.ShutDownApplication)
            {
                for (int i = 0; i < ExportRoundSeconds * 10 && !IsStopped && !CommonController.ShutDownApplication; i++) { Thread.Sleep(100); }
                // Checked again after the wait so no round starts once stopping has begun; Stop
                // runs the final round itself.
                if (IsStopped || CommonController.ShutDownApplication) { break; }
                lock (ExportRoundLock) { ExportNewOrganizations(); }
            }
        }

        /// <summary>
        /// Opens the connection and creates both tables when they are absent. On failure the
        /// connection stays null and the next round tries again.
        /// </summary>
        private bool Connect()
        {
            // An open connection is reused, so a round pays no reconnect cost; only a null
            // Connection leads to a new attempt.
            if (Connection != null) { return true; }
            MySqlConnectionStringBuilder ConnectionString = new MySqlConnectionStringBuilder();
            ConnectionString.Server = ExportProperties.ExportOnTheFly_MySQLServerAddress;
            ConnectionString.Port = (uint)ExportProperties.ExportOnTheFly_MySQLServerPort;
            ConnectionString.UserID = ExportProperties.ExportOnTheFly_MySQLUserName;
            ConnectionString.Password = ExportProperties.ExportOnTheFly_MySQLPassword;
            ConnectionString.Database = ExportProperties.ExportOnTheFly_MySQLSchema;
            // utf8mb4 lets four-byte characters in names and reviews be stored, matching the
            // tables' DEFAULT CHARSET.
            ConnectionString.CharacterSet = "utf8mb4";

            MySqlConnection NewConnection = new MySqlConnection(ConnectionString.ToString());
            try
            {
                NewConnection.Open();

                // Fixed columns come first. The dated and numeric values keep their own types,
                // while every text field follows as its own column.
                List<string> OrganizationColumns = new List<string>() { "`id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY", "`EntryScrapedDateTime` DATETIME NULL", "`SearchRequestNumber` INT NOT NULL DEFAULT 0", "`SearchPositionNumberOverall` INT NOT NULL DEFAULT 0" };
                foreach (PropertyInfo Field in GMapsScrapedOrganization.GetTextFields())
                {
                    // The two id fields become VARCHAR because MySQL cannot index a TEXT column
                    // without a prefix length, and the INDEX on OrganizationGMapsId below needs
                    // that.
                    OrganizationColumns.Add(string.Format("`{0}` {1}", Field.Name, ColumnLength(Field.Name) == IdColumnLength ? IdColumnType : "TEXT NULL"));
                }
                OrganizationColumns.Add("INDEX (`OrganizationGMapsId`)");

                // Reviews point back to their listing through both ids as plain columns; there is
                // no foreign key between the tables.
                List<string> ReviewColumns = new List<string>() { "`id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY", "`OrganizationGUID` " + IdColumnType, "`OrganizationGMapsId` " + IdColumnType };
                foreach (FieldInfo Field in GMapsOrganizationScrapedReview.GetTextFields())
                {
                    ReviewColumns.Add(string.Format("`{0}` TEXT NULL", Field.Name));
                }

                // IF NOT EXISTS leaves an existing table as it is, so columns added to the listing
                // type later are not added to a table created earlier.
                ExecuteNonQuery(NewConnection, null, string.Format("CREATE TABLE IF NOT EXISTS `{0}organizations` ({1}) DEFAULT CHARSET=utf8mb4", TablesPrefix, string.Join(", ", OrganizationColumns)));
                ExecuteNonQuery(NewConnection, null, string.Format("CREATE TABLE IF NOT EXISTS `{0}reviews` ({1}) DEFAULT CHARSET=utf8mb4", TablesPrefix, string.Join(", ", ReviewColumns)));

                // Assigned only after both tables exist, so a failure anywhere above leaves
                // Connection null and the new connection disposed.
                Connection = NewConnection;
                ScraperLink.ActualScrapingProject.WriteToLogFile("MySQL export on the fly: connected", GMapsScrapingProject.LogMessageType.Info);
                return true;
            }
            catch (Exception ex)
            {
                NewConnection.Dispose();
                ReportError(string.Format("MySQL export on the fly: cannot connect to {0}:{1}", ExportProperties.ExportOnTheFly_MySQLServerAddress, ExportProperties.ExportOnTheFly_MySQLServerPort), ex);
                return false;
            }
        }

        private void ExportNewOrganizations()
        {
            // Without a connection the round exports nothing, and the listings wait for the next
            // round.
            if (!Connect()) { return; }

            // The UI thread adds to the buffer under the same lock.
            GMapsScrapedOrganization[] Scraped;
            var Buffer = ScraperLink.ActualScrapingProject.ScrapedOrganizationsBuffer;
            // Working on a copy keeps the lock short, and later additions to the buffer cannot
            // disturb this enumeration.
            lock (Buffer) { Scraped = Buffer.ToArray(); }

            foreach (GMapsScrapedOrganization Organization in Scraped)
            {
                // Handled listings are skipped before any database work, so each round costs only
                // the new listings.
                if (ExportedOrganizations.Contains(Organization)) { continue; }
                try
                {
                    // Only the exact text "Yes" turns the duplicate check on; any other value
                    // inserts every new listing.
                    if (ExportProperties.ExportOnTheFly_SkipDuplicatedOrganizations == "Yes" && IsExportedBefore(Organization))
                    {
                        // A duplicate counts as handled, so the table is not queried for it again
                        // in later rounds.
                        ExportedOrganizations.Add(Organization);
                        continue;
                    }
                    InsertOrganization(Organization);
                    // Marked only after InsertOrganization returned, that is after the commit.
                    ExportedOrganizations.Add(Organization);
                }
                catch (Exception ex)
                {
                    // If the connection is still open, the loop goes on with the next listing, and
                    // this one is retried next round.
                    ReportError(string.Format("MySQL export on the fly: cannot export organization {0}", Organization.GMapsLink), ex);
                    // A broken connection is opened again at the next round.
                    if (Connection.State != System.Data.ConnectionState.Open)
                    {
                        Connection.Dispose();
                        Connection = null;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the same processed and truncated id that InsertOrganization writes, so a stored
        /// value and a new one compare equal. LIMIT 1 keeps the result to at most one row.
        /// </summary>
        private bool IsExportedBefore(GMapsScrapedOrganization Organization)
        {
            string Query = string.Format("SELECT `OrganizationGMapsId` FROM `{0}organizations` WHERE `OrganizationGMapsId` = @OrganizationGMapsId LIMIT 1", TablesPrefix);
            using (MySqlCommand Command = new MySqlCommand(Query, Connection))
            {
                Command.Parameters.AddWithValue("@OrganizationGMapsId", ProcessParameterValue(Organization.OrganizationGMapsId, IdColumnLength));
                List<List<object>> Rows = new List<List<object>>();
                List<string> ColumnNames = new List<string>();
                // Every column of every row is read into lists, with DBNull turned into null, and
                // handed to MySQLSelection; only its row count is used.
                using (MySqlDataReader Reader = Command.ExecuteReader())
                {
                    for (int i = 0; i < Reader.FieldCount; i++) { ColumnNames.Add(Reader.GetName(i)); }
                    while (Reader.Read())
                    {
                        List<object> Row = new List<object>();
                        for (int i = 0; i < Reader.FieldCount; i++) { Row.Add(Reader.IsDBNull(i) ? null : Reader.GetValue(i)); }
                        Rows.Add(Row);
                    }
                }
                return new MySQLSelection(Rows, ColumnNames).RowsCount > 0;
            }
        }

        /// <summary>
        /// The listing and its reviews go in one transaction, so a failed listing leaves no rows.
        /// </summary>
        private void InsertOrganization(GMapsScrapedOrganization Organization)
        {
            // If any insert throws, the using block disposes the uncommitted transaction, which
            // rolls it back, and the exception goes up to the round's catch.
            using (MySqlTransaction Transaction = Connection.BeginTransaction())
            {
                Dictionary<string, object> Values = new Dictionary<string, object>();
                // The date and the two numbers go in unprocessed, so they keep their DATETIME and
                // INT column types.
                Values["EntryScrapedDateTime"] = Organization.EntryScrapedDateTime;
                Values["SearchRequestNumber"] = Organization.SearchRequestNumber;
                Values["SearchPositionNumberOverall"] = Organization.SearchPositionNumberOverall;
                foreach (PropertyInfo Field in GMapsScrapedOrganization.GetTextFields())
                {
                    // The cast needs every property that GetTextFields returns to be a string;
                    // anything else throws and fails the listing.
                    Values[Field.Name] = ProcessParameterValue((string)Field.GetValue(Organization), ColumnLength(Field.Name));
                }
                InsertRow(Transaction, "organizations", Values);

                foreach (GMapsOrganizationScrapedReview Review in Organization.OrganizationScrapedReviews)
                {
                    // The dictionary is reused, so it is cleared to keep the listing's keys out of
                    // the review insert.
                    Values.Clear();
                    Values["OrganizationGUID"] = ProcessParameterValue(Organization.OrganizationGUID, IdColumnLength);
                    Values["OrganizationGMapsId"] = ProcessParameterValue(Organization.OrganizationGMapsId, IdColumnLength);
                    // Review text members come as FieldInfo, not PropertyInfo, so they are read as
                    // fields.
                    foreach (FieldInfo Field in GMapsOrganizationScrapedReview.GetTextFields())
                    {
                        Values[Field.Name] = ProcessParameterValue((string)Field.GetValue(Review), TextColumnLength);
                    }
                    InsertRow(Transaction, "reviews", Values);
                }
                Transaction.Commit();
            }
            // Logged only after the commit, so the log never reports a listing that was rolled
            // back.
            ScraperLink.ActualScrapingProject.WriteToLogFile(string.Format("MySQL export on the fly: exported {0}", Organization.OrganizationName), GMapsScrapingProject.LogMessageType.Info);
        }

        private void InsertRow(MySqlTransaction Transaction, string Table, Dictionary<string, object> Values)
        {
            // Column names and parameter names both come from the keys. For the keys
            // EntryScrapedDateTime and SearchRequestNumber this gives INSERT INTO `organizations`
            // (`EntryScrapedDateTime`, `SearchRequestNumber`) VALUES (@EntryScrapedDateTime,
            // @SearchRequestNumber).
            string Query = string.Format("INSERT INTO `{0}{1}` ({2}) VALUES ({3})", TablesPrefix, Table,
                string.Join(", ", Values.Keys.Select(Name => "`" + Name + "`")),
                string.Join(", ", Values.Keys.Select(Name => "@" + Name)));
            ExecuteNonQuery(Connection, Transaction, Query, Values);
        }

        /// <summary>
        /// Transaction is null for the CREATE TABLE statements in Connect and set for inserts;
        /// Values is null when the statement has no parameters.
        /// </summary>
        private static void ExecuteNonQuery(MySqlConnection Connection, MySqlTransaction Transaction, string Query, Dictionary<string, object> Values = null)
        {
            using (MySqlCommand Command = new MySqlCommand(Query, Connection, Transaction))
            {
                if (Values != null)
                {
                    // The "@" prefix gives the same parameter names that InsertRow wrote into the
                    // statement.
                    foreach (var Value in Values) { Command.Parameters.AddWithValue("@" + Value.Key, Value.Value); }
                }
                Command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the id length for the two id field names and the text length for every other
        /// name; Connect uses the same test to choose the column types.
        /// </summary>
        private static int ColumnLength(string FieldName)
        {
            return FieldName == "OrganizationGMapsId" || FieldName == "OrganizationGUID" ? IdColumnLength : TextColumnLength;
        }

        /// <summary>
        /// ProcessMySQLValue doubles double quotes for quoted SQL literals, which a parameter does
        /// not need, so the text between the quotes goes through it and the quotes stay single.
        /// </summary>
        private static string ProcessParameterValue(string Value, int MaxLength)
        {
            // Null becomes "". For say "hi", Split gives the parts say , hi and an empty string;
            // each part is processed alone and they are joined with single quotes again.
            string Processed = string.Join("\"", (Value ?? "").Split('"').Select(Part => ValuesProcessor.ProcessMySQLValue(Part)));
            // Truncation follows processing, so the limit counts processed characters: a
            // 300-character id keeps its first 255.
            return Processed.Length > MaxLength ? Processed.Substring(0, MaxLength) : Processed;
        }

        /// <summary>
        /// Written to the project log as Error, shown in the window's log and sent as a crash report;
        /// the run goes on.
        /// </summary>
        private void ReportError(string Message, Exception ex)
        {
            ScraperLink.ActualScrapingProject.WriteToLogFile(string.Format("{0}: {1}", Message, ex.Message), GMapsScrapingProject.LogMessageType.Error);
            ScraperLink.mainWindowLink.AddLogEntry(string.Format("{0}: {1}", Message, ex.Message));
            APICrashReporter.SendCrashReport("EXPORT_ON_THE_FLY", App.GetAppVersion(), ex, Message);
        }
    }
}
