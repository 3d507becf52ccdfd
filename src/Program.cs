/*
 * Purges old order data and document folders for a website from its SQL database, with the kind of
 * purge chosen by a switch and the age limit given in days. Main checks the arguments and the site
 * folder. It then reads the connection string from the site's web.config into SqlDetails and the
 * document folder into DocumentsPath, and adds two columns to PrintedArchive if they are missing.
 * Every mode depends on these static values being set first. Each purge method works out its own
 * cutoff, midnight today minus the given days, and runs T-SQL through NonQuery, GetGuidList or
 * ReturnInt, each of which opens a new connection and turns failures into a logged false, null or
 * 0. Folder work deletes subfolders of DocumentsPath that are named by DocumentId GUIDs, and Main
 * returns 1 when the chosen mode finishes and -1 for a bad argument or a failure it checks.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Linq;

namespace SkylinePurge
{
    /// <summary>
    /// Keeps the run's shared state in static fields. The helpers read SqlDetails and
    /// DocumentsPath, so Main must fill both before any purge method runs.
    /// </summary>
    class Program
    {
        /// <summary>
        /// GetSqlDetails replaces this object. NonQuery, ReturnInt, GetGuidList, Completed and
        /// UpdatePrintedTrackingArchive all open their connections from its ConnectionString.
        /// </summary>
        static ObjectHelper.SqlDatabase SqlDetails = new ObjectHelper.SqlDatabase();
        /// <summary>
        /// Only Path is set, from the first argument, and GetDatabaseLoginDetails reads web.config
        /// from that folder.
        /// </summary>
        static ObjectHelper.WebSite SkylineWebsite = new ObjectHelper.WebSite();
        
        static string SkylinePath;
        /// <summary>
        /// The lowercased third argument, which the switch in Main matches.
        /// </summary>
        static string Param;
        /// <summary>
        /// The age in days from the second argument. Main checks that it is zero or more.
        /// </summary>
        static int Days;

        /// <summary>
        /// Root of the per-document folders, read from the database in Main. RemoveThumbnails,
        /// DeleteDocuments and Orphaned all work directly under it.
        /// </summary>
        static string DocumentsPath;
        
        /// <summary>
        /// DeleteDocuments reuses this for each of its two sets in turn, and the second list
        /// replaces the first.
        /// </summary>
        static List<Guid> returnList;
        /// <summary>
        /// Folder names under DocumentsPath that parse as GUIDs, rebuilt on each Orphaned call.
        /// </summary>
        static List<Guid> dirs;
        /// <summary>
        /// The part of dirs that has no matching DocumentId, rebuilt on each Orphaned call.
        /// </summary>
        static List<Guid> OrphanedDirs;

        /// <summary>
        /// Expects exactly three arguments: site folder, age in days and one mode switch. An
        /// oversized log file is rotated before anything else.
        /// </summary>
        static int Main(string[] args)
        {
            // Rotate the log file if it has grown too large
            LogHelper.RotateLogFile();

            // Blank lines and a banner separate this run from earlier runs in the same log file.
            LogHelper.LogToFile("");
            LogHelper.LogToFile("");
            LogHelper.LogToFile("=============================");
            LogHelper.LogToFile("Started " + DateTime.Now);
            LogHelper.LogToFile("=============================");
            LogHelper.LogToFile("");


            // Any count other than three, a missing switch included, prints usage and exits with
            // -1 before the site or the database is touched.
            if (args.Length != 3)
            {
                Usage();
                return -1;
            }

            // This parameter will be the Skyline path of the website
            SkylinePath = args[0];

            try
            {
                // Convert.ToInt32 throws FormatException for text and OverflowException for values
                // outside the int range, and both land in the catch below. A leading minus still
                // parses, so the sign is checked next.
                Days = Convert.ToInt32(args[1]);
            }
            catch (Exception)
            {
                LogHelper.LogToFile("Days must be a number - exiting");
                Console.WriteLine("Days must be a number");
                return -1;
            }

            // Zero passes this check. The cutoff is then midnight today, so every order or
            // document dated before today qualifies.
            if (Days < 0)
            {
                LogHelper.LogToFile("Days must be a POSITIVE number - exiting");
                Console.WriteLine("Days must be a POSITIVE number");
                return -1;
            }
            
            // The switch is lowercased here, so case labels are compared against lowercase text.
            Param = args[2].ToLower();

            // The web.config and database lookups run only when this check passes.
            if (IISHelper.IsSkylineSite(SkylinePath))
            {
                Console.WriteLine("");
                Console.WriteLine("Skyline Website found");
                // GetDatabaseLoginDetails builds the web.config path from this value.
                SkylineWebsite.Path = SkylinePath;

                // We need the SQL details now
                GetSqlDetails (SkylineWebsite);

                // Get the DocumentsPath from the database
                Console.WriteLine("Looking for Document Path in the database");
                LogHelper.LogToFile("Looking for Document Path in the database");
                // Needs the connection string loaded just above. Of the methods that use
                // DocumentsPath, only RemoveThumbnails checks that the folder exists.
                DocumentsPath = DatabaseHelper.GetDownloadDirectory(SqlDetails.ConnectionString);
                Console.WriteLine("Found Document Path: " + DocumentsPath);
                LogHelper.LogToFile("Found Document Path: " + DocumentsPath);
            }
            else
            {
                Console.WriteLine("The path to the Skyline website is not correct.");
                LogHelper.LogToFile("The path to the Skyline website is not correct.");
                return -1;
            }


            // Now update the PrintedTracking table to have the additional columns
            LogHelper.LogToFile("Add the columns FrontCoverPrinterType and BackCoverPrinterType, both nvarchar(50) to the table PrintedArchive if they don't exist");
            // Runs for every mode, -clean included, and a failure stops the run.
            // TransferPrintedTracking inserts into PrintedArchive with no column list and selects
            // FrontCoverPrinterType and BackCoverPrinterType last, so both columns have to be
            // present there before any order purge.
            if (!UpdatePrintedTrackingArchive())
            {
                Console.WriteLine("!!! Error updating the PrintedArchive table");
                LogHelper.LogToFile("!!! Error updating the PrintedArchive table");
                return -1;
            }

            // Both the '-' and '/' forms are accepted. Because Param was lowercased, '/ALL' and
            // '-All' also match.
            switch (Param)
            {

                case "-all" :
                case "/all" :

                   
                    // Order matters. DeleteOrders removes OrderDetail rows first, and
                    // DeleteDocuments skips any document still referenced by OrderDetail, so the
                    // documents of purged orders become eligible in the same run. Orphaned runs
                    // last, so it compares against the Document table after all deletes. The first
                    // step that returns false ends the run with -1 and the later steps do not run.
                    Log("Running All");
                    // Counted before DeleteOrders runs. On a database error ReturnInt logs and
                    // returns 0, so the message then reads 0.
                    Log(JobCount(Days) + " Orders will be deleted");

                    if (!DeleteOrders(Days)) return -1;

                    if (!DeleteDocuments(Days)) return -1;

                    if (!RemoveThumbnails()) return -1;

                    if (!Completed(Days)) return -1;

                    if (!Deleted(Days)) return -1;

                    if (!Orphaned()) return -1;

                    LogCompleted();
                    return 1;

                case "-allignoreerrors":
                case "/allignoreerrors":


                    // Same steps in the same order as -all, but every result is discarded and the
                    // run returns 1 even when steps fail. An exception that a step does not catch
                    // still ends the process.
                    Log("Running All, ignoring errors");
                    Log(JobCount(Days) + " Orders will be deleted");

                    DeleteOrders(Days);

                    DeleteDocuments(Days);

                    RemoveThumbnails();

                    Completed(Days);

                    Deleted(Days);

                    Orphaned();

                    LogCompleted();
                    return 1;

                case "-orders" :
                case "/orders" :
                    // Delete Orders
                    Log(JobCount(Days) + " Orders will be deleted");
                    // DeleteOrders also copies tracking rows to PrintedArchive first and clears
                    // OrderDetail rows that have no order.
                    if (DeleteOrders(Days))
                    {
                        Log("Completed");
                        return 1;
                    }
                    else
                    {
                        Log("Error");
                        return -1;
                    }
                    
                case "-documents" :
                case "/documents" :

                    // delete Documents
                    Log("Deleting Documents older than " + Days + " days");
                    // In this mode, orders older than the cutoff still reference their documents,
                    // so DeleteDocuments keeps those documents.
                    if (DeleteDocuments(Days))
                    {
                        Log("Completed");
                        return 1;
                    }
                    else
                    {
                        Log("Error");
                        return -1;
                    }

                case "-deleted" :
                case "/deleted" :
                    
                    // Remove Deleted
                    Log("Removing deleted orders");
                    // Removes only order details whose status is flagged Deleted and whose order
                    // is older than the cutoff.
                    if (Deleted(Days))
                    {
                        Log("Completed");
                        return 1;
                    }
                    else
                    {
                        Log("Error");
                        return -1;
                    }

                // No rows are deleted in this mode. Complete order details are moved to their
                // portal's archived status, and their ProductXml and Jdf are replaced.
                case "-completed" :
                case "/completed" :

                    // Move Completed jobs to Archive
                    if (Completed(Days))
                    {
                        Log("Completed");
                        return 1;
                    }
                    else
                    {
                        Log("!!! Error");
                        return -1;
                    }
                    
                case "-thumbnails" :
                case "/thumbnails" :

                    // Remove the Thumbnails from all documents
                    Log("Deleting Thumbnails");
                    // Ignores Days. Every Preview file and every page image other than the first
                    // is removed, whatever its age.
                    if (RemoveThumbnails())
                    {
                        Log("Completed");
                        return 1;
                    }
                    else
                    {
                        Log("!!! Error");
                        return -1;
                    }

                case "-orphaned" :
                case "/orphaned" :

                    // Remove any orphaned documents
                    Log("Deleting orphaned documents");
                    // Ignores Days. Only whether a matching Document row exists decides what is
                    // deleted.
                    if (Orphaned())
                    {
                        Log("Completed");
                        return 1;
                    }
                    else
                    {
                        Log("!!! Error !!!");
                        return -1;
                    }
                    
                case "-clean" :
                case "/clean" :

                    Log("Removing orphaned OrderDetails");
                    // -clean ignores Days and runs only the cleanup of OrderDetail rows without an
                    // order, the same batch DeleteOrders runs first.
                    if (CleanOrderDetails())
                    {
                        Log("Completed");
                        return 1;
                    }
                    else
                    {
                        Log("!!! Error !!!");
                        return -1;
                    }

                // An unknown switch reaches this point only after the database steps above have
                // run, the PrintedArchive column change included.
                default :
                    Usage();
                    return -1;
            }
        }


        /// <summary>
        /// Adds the two printer type columns to PrintedArchive only when INFORMATION_SCHEMA shows
        /// them missing, so repeated runs change nothing. The check matches the table by name
        /// alone, in any schema. Both checks run in one batch on one connection, and any SQL or
        /// connection error is logged and returns false.
        /// </summary>
        static bool UpdatePrintedTrackingArchive()
        {
            string sql =
                "\r\n" +
                "            IF NOT EXISTS (\r\n" +
                "                SELECT 1 \r\n" +
                "                FROM INFORMATION_SCHEMA.COLUMNS \r\n" +
                "                WHERE TABLE_NAME = 'PrintedArchive' AND COLUMN_NAME = 'FrontCoverPrinterType'\r\n" +
                "            )\r\n" +
                "            BEGIN\r\n" +
                "                ALTER TABLE PrintedArchive ADD FrontCoverPrinterType NVARCHAR(50);\r\n" +
                "            END\r\n" +
                "\r\n" +
                "            IF NOT EXISTS (\r\n" +
                "                SELECT 1 \r\n" +
                "                FROM INFORMATION_SCHEMA.COLUMNS \r\n" +
                "                WHERE TABLE_NAME = 'PrintedArchive' AND COLUMN_NAME = 'BackCoverPrinterType'\r\n" +
                "            )\r\n" +
                "            BEGIN\r\n" +
                "                ALTER TABLE PrintedArchive ADD BackCoverPrinterType NVARCHAR(50);\r\n" +
                "            END\r\n" +
                "        ";

            try
            {
                using (SqlConnection myConnection = new SqlConnection(SqlDetails.ConnectionString))
                {
                    myConnection.Open();
                    using (SqlCommand myCmd = new SqlCommand(sql, myConnection))
                    {
                        // The affected-row count is not used. Success only means that no exception
                        // was thrown.
                        myCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("!!! Unexpected error in UpdatePrintedTrackingArchive: " + ex.Message);
                LogHelper.LogToFile("!!!Unexpected error in UpdatePrintedTrackingArchive: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prints the assembly version and the switch list, and records the bad call in the log.
        /// Main calls it for a wrong argument count and for an unknown switch.
        /// </summary>
        static void Usage()
        {
            Console.WriteLine("SkylinePurge version " + Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine("Usage:\u00A0SkylinePurge.exe skyline_path days [-all] [-orders] [-documents] [-deleted] [-completed] [-thumbnails] [-orphaned] [-clean] [-allIgnoreErrors]");
            Console.WriteLine("");
            Console.WriteLine("The parameters\u00A0skyline_path and days are mandatory, and the SkylinePurge utility will also require one of the following switches:\u00A0-all, -orders, -documents, -deleted, -completed, -thumbnail, -orphaned or -clean");
            Console.WriteLine("");
            Console.WriteLine("skyline_path     The path to the Skyline website");
            Console.WriteLine("days             Only purge data older than the number of days specified");
            Console.WriteLine("-all             Delete old orders and document, remove deleted orders, set\u00A0Completed orders to Archive, delete all preview images, delete orphaned documents and clean the database");
            Console.WriteLine("-orders          Only delete orders older\u00A0than the specified number of days");
            Console.WriteLine("-documents       Only delete documents\u00A0older than the specified number of days");
            Console.WriteLine("-deleted         Remove all orders at the status deleted older\u00A0than the specified number of days");
            Console.WriteLine("-completed       Change the status of Completed orders to Archive for orders older\u00A0than the specified number of days");
            Console.WriteLine("-thumbnails      Delete all thumbnail images for documents that have been previewed");
            Console.WriteLine("-orphaned        Delete orphaned documents that are no longer in the database");
            Console.WriteLine("-clean           Clean the databases of orphaned records");
            LogHelper.LogToFile("Incorrect parameters supplied");
        }

        /// <summary>
        /// Loads the details of the 'Skyline' connection string into SqlDetails and echoes them. A
        /// missing username or password is only reported. The run continues with whatever
        /// connection string was found, so a bad config first shows up as a database error later.
        /// </summary>
        private static void GetSqlDetails(ObjectHelper.WebSite webSite)
        {
            Console.WriteLine("Getting SQL Details");

            SqlDetails = GetDatabaseLoginDetails ("Skyline", webSite);
            Console.WriteLine("SQL Instance: " + SqlDetails.Server);
            Console.WriteLine("SQL Database: " + SqlDetails.DatabaseName);

            if (string.IsNullOrEmpty(SqlDetails.Username))
            {
                Console.WriteLine("!!! Unable to get the SQL Username");
            }
            else
            {
                Console.WriteLine("SQL Username: " + SqlDetails.Username);
            }

            if (string.IsNullOrEmpty(SqlDetails.Password))
            {
                Console.WriteLine("!!! Unable to get the SQL Password");
            }
            else
            {
                // Only the presence of the password is reported, never its value.
                Console.WriteLine("SQL Password found");
            }

        }

        /// <summary>
        /// Copies tracking rows to the archive, then deletes orders placed before the cutoff along
        /// with all their dependent rows. Returns false if the archive copy, the date text or the
        /// delete of the orders before the cutoff fails. The result of the first batch is not checked.
        /// </summary>
        static bool DeleteOrders(int days)
        {
            LogHelper.LogToFile("Starting DeleteOrders Days = " + days);

            // We need to copy the PrintedTracking job records to the PrintedArchive for these jobs, if they exist
            LogHelper.LogToFile("Transfering Printed Tracking");

            // Runs before any delete and uses the same cutoff rule, so if the copy fails nothing
            // has been deleted yet.
            if (! TransferPrintedTracking(days))
            {
                Log("!!! Error copying the the PrintedTracking jobs to to PrintedArchive. The purge is aborted");
                return false;
            }
            else
            {
                LogHelper.LogToFile("TransferPrintedTracking completed OK");
            }

            // Set up the date to delete orders from
            DateTime purgeDate = DateTime.Now.AddDays(-days);

            // Build a string of the date 

            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            string purgeDateString = string.Empty;

            try
            {
                // This text is only for the log. The queries get purgeDate.Date as a typed
                // parameter, so the culture does not change which rows match. The en-GB culture
                // set above stays on the thread after this method returns.
                purgeDateString = purgeDate.Day + " " + purgeDate.ToString("MMMM") + " " + purgeDate.Year;
                Log("Delete orders older than " + purgeDateString);
            }
            catch (Exception)
            {
                Log("!!! Error in DeleteOrders setting the purge date");
                return false;
            }

            StringBuilder sql = new StringBuilder();
            // Drops any #TempTable left in this session so that SELECT INTO can create it again.
            sql.AppendLine("IF OBJECT_ID('tempdb..#TempTable') IS NOT NULL DROP TABLE #TempTable");
            // This first batch takes OrderDetail rows whose OrderId has no [Order] row. The ids
            // are captured before any delete, so later statements still find them after the rows
            // they came from are gone.
            sql.AppendLine("SELECT OrderId, OrderDetailId INTO #TempTable FROM OrderDetail WHERE orderid not in (select orderid from [order])");
            sql.AppendLine("DELETE FROM PrintedTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM PriceQuote WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            // The three cover and body tracking deletes find their TrackingId through
            // JobTicketTracking, so they must run before JobTicketTracking is cleared further
            // down. Moved after it, they would match nothing.
            sql.AppendLine("DELETE FROM DocumentBackCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            sql.AppendLine("DELETE FROM DocumentFrontCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            sql.AppendLine("DELETE FROM DocumentBodyTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            sql.AppendLine("DELETE FROM CurrentTrackedOrderDetails WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            // Reads OrderPriceTracking to find its OrderPriceIds, so it has to run before the
            // OrderPriceTracking delete.
            sql.AppendLine("DELETE from OrderAdditionalPriceTracking WHERE OrderPriceId IN (SELECT OrderPriceId from OrderPriceTracking where OrderId in (select orderid FROM #TempTable))");
            sql.AppendLine("DELETE FROM OrderItemPriceTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM OrderPriceTracking WHERE OrderId in (select orderid FROM #TempTable)");
            sql.AppendLine("DELETE FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM OrderStatusTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            // OrderDetail and then Order come last, after every table that is reached through
            // them.
            sql.AppendLine("DELETE FROM [OrderDetail] WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM [Order] WHERE OrderId in (select orderid FROM #TempTable)");
            NonQuery(sql.ToString());


            // delete them
            try
            {
                StringBuilder sql2 = new StringBuilder();
                sql2.AppendLine("IF OBJECT_ID('tempdb..#TempTable') IS NOT NULL DROP TABLE #TempTable");
                // Unlike the first batch, this takes every detail of orders dated before the
                // cutoff, whatever its status. Example: with days = 7, purgeDate.Date is midnight
                // seven days ago, and an order placed at any time before that midnight is taken.
                sql2.AppendLine("SELECT OrderId, OrderDetailId INTO #TempTable FROM OrderDetail WHERE OrderId in (select orderid from [order] where OrderDate < @PurgeDate)");
                sql2.AppendLine("DELETE FROM PrintedTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
                sql2.AppendLine("DELETE FROM PriceQuote WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
                sql2.AppendLine("DELETE FROM DocumentBackCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
                sql2.AppendLine("DELETE FROM DocumentFrontCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
                sql2.AppendLine("DELETE FROM DocumentBodyTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
                sql2.AppendLine("DELETE FROM CurrentTrackedOrderDetails WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
                sql2.AppendLine("DELETE from OrderAdditionalPriceTracking WHERE OrderPriceId IN (SELECT OrderPriceId from OrderPriceTracking where OrderId in (select orderid FROM #TempTable))");
                sql2.AppendLine("DELETE FROM OrderItemPriceTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
                sql2.AppendLine("DELETE FROM OrderPriceTracking WHERE OrderId in (select orderid FROM #TempTable)");
                sql2.AppendLine("DELETE FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
                sql2.AppendLine("DELETE FROM OrderStatusTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
                sql2.AppendLine("DELETE FROM [OrderDetail] WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
                sql2.AppendLine("DELETE FROM [Order] WHERE OrderId in (select orderid FROM #TempTable)");
                // NonQuery catches its own errors and returns false, so the catch below only sees
                // exceptions thrown while the command text and parameter are built.
                if (!NonQuery(sql2.ToString(), new SqlParameter("@PurgeDate", purgeDate.Date))) return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogToFile("!!! Unexpected error in DeleteOrders: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts orders dated before the same cutoff rule DeleteOrders uses. The count is only
        /// logged and does not limit any delete.
        /// </summary>
        static int JobCount(int days)
        {
            DateTime purgeDate = DateTime.Now.AddDays(-days); 
            return ReturnInt("SELECT COUNT(*) FROM [Order] WHERE OrderDate < @PurgeDate", new SqlParameter("@PurgeDate", purgeDate.Date));
        }

        /// <summary>
        /// Reads the connection string named by database from web.config in the site folder and
        /// splits it into its parts. Any failure, such as a missing file or no matching entry, is
        /// logged, and the returned object keeps only what was set before the failure.
        /// </summary>
        private static ObjectHelper.SqlDatabase GetDatabaseLoginDetails(string database, ObjectHelper.WebSite website)
        {
            ObjectHelper.SqlDatabase sqlDatabase = new ObjectHelper.SqlDatabase();
            try
            {
                XmlDataDocument configXml = new XmlDataDocument();
                configXml.Load(website.Path + @"\web.config");

                // The path is relative to the document node, so it only matches a
                // connectionStrings element at the top of the file. A config that nests it under
                // another element falls through to the scan below.
                XmlNode connectionXml = configXml.SelectSingleNode("connectionStrings/add[@name='" + database + "']");
                if (connectionXml == null)
                {
                    // Fallback: scans every connectionStrings element for an add element whose
                    // markup begins with the name attribute followed by connectionString, with
                    // exactly this spacing and quoting. The break leaves only the inner loop, so a
                    // match in a later connectionStrings element replaces an earlier one.
                    foreach (XmlNode parent in configXml.GetElementsByTagName("connectionStrings"))
                    {
                        foreach (XmlNode child in parent.ChildNodes)
                        {
                            if (child.OuterXml.StartsWith("<add name=\"" + database + "\" connectionString"))
                            {
                                connectionXml = child;
                                break;
                            }
                        }
                    }
                }
                // Takes the second attribute by position, not by name, which is the connection
                // string when name comes first. If no entry was found, connectionXml is null here
                // and the exception goes to the catch.
                string connectionString = connectionXml.Attributes[1].Value;
                sqlDatabase.ConnectionString = connectionString;
                // Each part is split on '=' and its key is matched by lowercase prefix. Example:
                // 'Data Source=srv;Initial Catalog=db;User ID=u;Password=p' gives Server srv,
                // DatabaseName db, Username u and Password p. An empty part after a trailing ';'
                // matches no prefix and is skipped. Keys keep any leading space, so ' Initial
                // Catalog' after '; ' does not match.
                foreach (string connectionPart in connectionString.Split(';'))
                {
                    string[] connectionSplit = connectionPart.Split('=');
                    if (connectionSplit[0].ToLower().StartsWith("data"))
                    {
                        sqlDatabase.Server = connectionSplit[1];
                    }
                    if (connectionSplit[0].ToLower().StartsWith("initial"))
                    {
                        sqlDatabase.DatabaseName = connectionSplit[1];
                    }
                    if (connectionSplit[0].ToLower().StartsWith("user"))
                    {
                        sqlDatabase.Username = connectionSplit[1];
                    }
                    if (connectionSplit[0].ToLower().StartsWith("password"))
                    {
                        sqlDatabase.Password = connectionSplit[1];
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogToFile("!!! Unexpected error in GetDatabaseLoginDetails: " + ex.Message);
            }
            return sqlDatabase;
        }

        /// <summary>
        /// Removes OrderDetail rows whose OrderId has no [Order] row, together with their tracking
        /// and price rows. It uses the same statements and ordering rules as the first batch in
        /// DeleteOrders, with no date limit. The final [Order] delete selects only OrderIds that
        /// are already absent from [Order].
        /// </summary>
        static bool CleanOrderDetails()
        {

            StringBuilder sql = new StringBuilder();
            sql.AppendLine("IF OBJECT_ID('tempdb..#TempTable') IS NOT NULL DROP TABLE #TempTable");
            sql.AppendLine("SELECT OrderId, OrderDetailId INTO #TempTable FROM OrderDetail WHERE orderid not in (select orderid from [order])");
            sql.AppendLine("DELETE FROM PrintedTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM PriceQuote WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM DocumentBackCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            sql.AppendLine("DELETE FROM DocumentFrontCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            sql.AppendLine("DELETE FROM DocumentBodyTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            sql.AppendLine("DELETE FROM CurrentTrackedOrderDetails WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE from OrderAdditionalPriceTracking WHERE OrderPriceId IN (SELECT OrderPriceId from OrderPriceTracking where OrderId in (select orderid FROM #TempTable))");
            sql.AppendLine("DELETE FROM OrderItemPriceTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM OrderPriceTracking WHERE OrderId in (select orderid FROM #TempTable)");
            sql.AppendLine("DELETE FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM OrderStatusTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM [OrderDetail] WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM [Order] WHERE OrderId in (select orderid FROM #TempTable)");

            return NonQuery(sql.ToString());
        }


        /// <summary>
        /// Goes through each direct subfolder of DocumentsPath, empties its Preview folder and
        /// deletes every page image except the first page's. Preview failures are logged and the
        /// loop moves on. A failed image delete returns false at once, and the remaining folders
        /// are not processed. Days plays no part.
        /// </summary>
        static bool RemoveThumbnails()
        {
            Log("Removing Thumbnails");

            // First check documents exist
            if (!Directory.Exists(DocumentsPath))
            {
                Log("Unable to find document path " + DocumentsPath);
                return false;
            }

            // This local array of paths hides the static dirs field of GUIDs.
            string[] dirs = Directory.GetDirectories(DocumentsPath);
            int count = dirs.Count();
            Log(count + " directories to process.");
            int counter = 0;
            // Check and remove Thumbnails
            foreach (String dir in dirs)
            {
                counter++;
                // The number of folders still to go, printed next to each path as a countdown.
                int remains = count - counter;
               
                // Matches on the lowercased full path, so '.JPG' and '.Jpeg' also count. The list
                // holds only the folder's top-level files and is taken before the Preview files
                // are removed.
                List<String> filteredFiles = Directory.EnumerateFiles(dir)
                .Where(file => file.ToLower().EndsWith("jpeg") || file.ToLower().EndsWith("jpg"))
                .ToList();

                Console.WriteLine(remains + " " + dir);
                try
                {
                    // Only the files in Preview are deleted. The Preview folder itself and any
                    // subfolders inside it stay.
                    string preview = Path.Combine(dir, "Preview");
                    if (Directory.Exists(preview))
                    {
                        DirectoryInfo info = new DirectoryInfo(preview);
                        foreach (FileInfo file in info.GetFiles())
                        {
                            file.Delete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogToFile("!!! Unexpected error in RemoveThumbnails: " + ex.Message);
                }

                try
                {
                    foreach (string path in filteredFiles)
                    {
                        // The check runs on the full path and is case-sensitive. For example,
                        // 'page00001.jpg' is kept, while 'page00002.jpg' and 'page00001.JPG' are
                        // deleted.
                        if (!path.Contains("00001.jpeg") && !path.Contains("00001.jpg"))
                        {
                            File.Delete(path);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogToFile("!!! Unexpected error in RemoveThumbnails, filteredFiles: " + ex.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the PrintedTracking rows of order details whose order is older than the cutoff
        /// into PrintedArchive and leaves the originals for DeleteOrders to delete. The INSERT has
        /// no column list, so PrintedArchive must have the same columns as the selected list, in
        /// count and in order.
        /// </summary>
        static bool TransferPrintedTracking(int days)
        {
            // Set up the date to delete orders from
            DateTime purgeDate = DateTime.Now.AddDays(-days);

            string purgeDateString = string.Empty;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");

            try
            {
                // Formatted only for the console and the log. The query gets purgeDate.Date as a
                // parameter.
                purgeDateString = purgeDate.Day + " " + purgeDate.ToString("MMMM") + " " + purgeDate.Year;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error setting the purge date: " + ex.Message);
                LogHelper.LogToFile("Error setting the purge date: " + ex.Message);
                return false;
            }

            Console.WriteLine("Purge date: " + purgeDateString);
            LogHelper.LogToFile("Purge date: " + purgeDateString);

            StringBuilder sql = new StringBuilder();
            sql.AppendLine("IF OBJECT_ID('tempdb..#TempTable') IS NOT NULL DROP TABLE #TempTable");
            // Uses the same cutoff rule as the second batch in DeleteOrders, so the rows copied
            // here are the ones that batch deletes, unless the day changes between the two calls.
            sql.AppendLine("SELECT OrderId, OrderDetailId INTO #TempTable FROM OrderDetail WHERE OrderId in (select orderid from [order] where OrderDate < @PurgeDate)");
            sql.AppendLine("INSERT INTO PrintedArchive");
            sql.AppendLine("SELECT [PrintedId],[OrderDetailId],[OrderId],[DatePrinted],[ProductName],[DocumentName],[RequestedCopies],[DateRequired],[Priority],[DeliveryMethod]");
            sql.AppendLine(",[AccountCode],[Price],[PrinterName],[PrinterType],[TotalPages],[PrintedPages],[PrintedCopies],[Collated],[Scaling],[Binding],[Folding],[HolePunchin]");
            sql.AppendLine(",[Stapling],[CustomDocumentOption1],[CustomDocumentOption2],[CustomDocumentOption3],[CustomDocumentOption4],[CustomDocumentOption5],[CustomDocumentOption6]");
            sql.AppendLine(",[BodyPaperName],[BodyPaperType],[BodyPaperSize],[BodyPaperColour],[BodyPaperWeight],[BodyPrePunchedHoles],[BodyPrintedSides],[BodyNumUp],[BodyLaminated]");
            sql.AppendLine(",[FrontCoverPaperName],[FrontCoverPaperType],[FrontCoverPaperSize],[FrontCoverPaperColour],[FrontCoverPaperWeight],[FrontCoverPrePunchedHoles]");
            sql.AppendLine(",[FrontCoverPrintedSides],[FrontCoverNumUp],[FrontCoverLaminated],[BackCoverPaperName],[BackCoverPaperType],[BackCoverPaperSize],[BackCoverPaperColour]");
            sql.AppendLine(",[BackCoverPaperWeight],[BackCoverPrePunchedHoles],[BackCoverPrintedSides],[BackCoverNumUp],[BackCoverLaminated],[Username],[NamePrefix],[FirstName]");
            sql.AppendLine(",[FamilyName],[EmailAddress],[PhoneNumber],[OrganisationName],[Street],[City],[Region],[PostCode],[CustomDelivery1],[CustomDelivery2],[CustomDelivery3]");
            sql.AppendLine(",[CustomDelivery4],[CustomDelivery5],[AccountCodeName],[AccountCodeDescription],[RoleNames],[RoleDescriptions],[PrinterPdl],[PortalId],[PortalName]");
            sql.AppendLine(",[BodySheets],[FrontCoverSheets],[BackCoverSheets],[PrintedSides],[FrontCoverPrinterType],[BackCoverPrinterType]");
            sql.AppendLine("FROM PrintedTracking");
            sql.AppendLine("WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            return NonQuery(sql.ToString(), new SqlParameter("@PurgeDate", purgeDate.Date));
        }

        /// <summary>
        /// Runs one command on a new connection and reports success as a bool. Every exception is
        /// logged and becomes false, so callers only learn that something failed. The timeout is
        /// 999 seconds instead of the default 30. Each call must pass new SqlParameter objects,
        /// because a parameter can belong to only one command's collection.
        /// </summary>
        static bool NonQuery(string sql, params SqlParameter[] parameters)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(SqlDetails.ConnectionString))
                {
                    SqlCommand command = connection.CreateCommand();
                    command.CommandText = sql;
                    command.CommandTimeout = 999;
                    command.Parameters.AddRange(parameters);

                    connection.Open();
                    command.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogToFile("!!! Unexpected error in NonQuery: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes two sets of documents and their folders. The first set is documents with no
        /// LibraryId. The second is documents created before the cutoff, not used by any
        /// OrderDetail and not in a library linked to RoleLibrary. Returns false, before any of
        /// that set's folders are deleted, if a set cannot be read or deleted from the database.
        /// Folder errors are only logged.
        /// </summary>
        static bool DeleteDocuments(int days)

        {
            // Set up the date to delete documents from
            DateTime purgeDate = DateTime.Now.AddDays(-days);

            // Build a string of the date 

            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            string purgeDateString = string.Empty;
           
            try
            {
                // Formatted only for the log. The queries get purgeDate.Date as a parameter.
                purgeDateString = purgeDate.Day + " " + purgeDate.ToString("MMMM") + " " + purgeDate.Year;
                Log("Deleting Documents older than " + purgeDateString);
            }
            catch (Exception)
            {
                Log("!!! Error in DeleteDocuments setting the purge date");
                return false;
            }

            StringBuilder sql;

            // This catches all deleted documents
            sql = new StringBuilder();
            // Built here but run only after the ids have been read below.
            sql.AppendLine("DELETE FROM Document");
            sql.AppendLine("WHERE LibraryId is NULL");
            // The ids are read before the delete, so the folder names are still known once the
            // rows are gone. This set has no age cutoff and no OrderDetail check. A null list
            // means the read failed, and then nothing is deleted.
            returnList = GetGuidList("SELECT DocumentID FROM Document WHERE libraryid IS NULL");
            if (returnList == null) return false;

            // Starts at the list size and counts down once per folder, for the progress log.
            int index = returnList.Count;
            Log("Removing " + index + " deleted documents from Database");
            if (!NonQuery(sql.ToString())) return false;

            Log("Deleting the folders for the deleted documents");
            foreach (var toDelete in returnList)
            {
                // Folders are named by the GUID's default hyphenated text.
                string directory = Path.Combine(DocumentsPath, toDelete.ToString());
                Log(index + " " + directory);
                // Each folder's error is caught here, so one failure does not stop the others.
                try
                {
                    FileHelper.DeleteDirectory(directory, true);
                }
                catch (Exception ex)
                {
                    Log("!!! Error in DeleteDocuments deleting directory " + directory);
                    LogHelper.LogToFile(ex.Message);
                }
                index--;
            }

            // This catches the rest of the older documents
            sql = new StringBuilder();
            sql.AppendLine("SELECT DocumentId FROM Document");
            // The IS NOT NULL filter is needed because NOT IN against a list that holds a NULL is
            // never true in SQL. Without it, a single OrderDetail with no DocumentId would make
            // this match no documents at all.
            sql.AppendLine("WHERE CreatedDate < @PurgeDate AND DocumentId NOT IN (SELECT documentid FROM OrderDetail WHERE DocumentId IS NOT NULL)");
            // Documents in any library linked through RoleLibrary are kept, whatever their age.
            sql.AppendLine("AND DocumentId NOT IN (SELECT doc.DocumentId FROM Document doc WHERE doc.LibraryId IN (SELECT LibraryId FROM RoleLibrary))");

            returnList = GetGuidList(sql.ToString(), new SqlParameter("@PurgeDate", purgeDate.Date));
            if (returnList == null) return false;


            Log("Removing " + returnList.Count + " documents older than " + purgeDateString + " from Database");

             sql = new StringBuilder();
            // BasketItem rows go first because this subquery reads Document, and after the
            // Document delete it would find nothing. Both statements repeat the WHERE of the
            // SELECT above, so they act on the listed ids as long as the tables do not change in
            // between.
            sql.AppendLine("DELETE FROM BasketItem WHERE DocumentId IN (SELECT DocumentId FROM Document");
            sql.AppendLine("WHERE CreatedDate < @PurgeDate AND DocumentId NOT IN (SELECT documentid FROM OrderDetail WHERE DocumentId IS NOT NULL)");
            sql.AppendLine("AND DocumentId NOT IN (SELECT doc.DocumentId FROM Document doc WHERE doc.LibraryId IN (SELECT LibraryId FROM RoleLibrary)))");

            sql.AppendLine("DELETE FROM Document");
            sql.AppendLine("WHERE CreatedDate < @PurgeDate AND DocumentId NOT IN (SELECT documentid FROM OrderDetail WHERE DocumentId IS NOT NULL)");
            sql.AppendLine("AND DocumentId NOT IN (SELECT doc.DocumentId FROM Document doc WHERE doc.LibraryId IN (SELECT LibraryId FROM RoleLibrary))");
            // A failure here returns before any folder of this set is deleted, although the
            // folders of the first set are already gone.
            if (!NonQuery(sql.ToString(), new SqlParameter("@PurgeDate", purgeDate.Date))) return false;

            Log("Deleting " + returnList.Count + " Documents Folders");
            foreach (var toDelete in returnList)
            {
                string directory = Path.Combine(DocumentsPath, toDelete.ToString());
                // Each path is recorded in the log file only, while the first set also prints it
                // to the console.
                LogHelper.LogToFile(directory);
                try
                {
                    FileHelper.DeleteDirectory(directory, true);
                }
                catch (Exception ex)
                {
                    Log("!!! Error in DeleteDocuments deleting directory" + directory);
                    LogHelper.LogToFile(ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Writes one message to both the console and the log file.
        /// </summary>
        static void Log(string message)
        {
            Console.WriteLine(message);
            LogHelper.LogToFile(message);
        }

        /// <summary>
        /// Returns the first column of the first row as an int. The cast needs an int result such
        /// as COUNT(*). A null, another numeric type or any database error is logged and gives 0.
        /// </summary>
        static int ReturnInt(string sql, params SqlParameter[] parameters)
        {
            int retVal = 0;

            try
            {
                var connection = new SqlConnection(SqlDetails.ConnectionString);
                var myCommand = connection.CreateCommand();
                myCommand.CommandText = sql;
                myCommand.CommandTimeout = 999;
                myCommand.Parameters.AddRange(parameters);
                connection.Open();
                retVal = (int)myCommand.ExecuteScalar();
                connection.Close();
            }

            catch (Exception ex)
            {
                LogHelper.LogToFile("!!! Unexpected error in ReturnInt: " + ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Removes order details whose status is flagged Deleted and whose order is older than the
        /// cutoff, and then their orders. Besides the deletes by OrderDetailId, several tables are
        /// also cleared by OrderId. These reach every row of an order that has any qualifying
        /// detail, the rows of its other details included.
        /// </summary>
        static bool Deleted(int days)
        {
            // Set up the date to delete orders from
            DateTime purgeDate = DateTime.Now.AddDays(-days);
            
            // Build a string of the date 

            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            string purgeDateString = string.Empty;
           
            try
            {
                purgeDateString = purgeDate.Day + " " + purgeDate.ToString("MMMM") + " " + purgeDate.Year;
                Console.WriteLine("Removning Deleted Orders older than " + purgeDateString);
                LogHelper.LogToFile("Removning Deleted Orders older than " + purgeDateString);
            }
            catch (Exception)
            {
                Console.WriteLine("!!! Error in Deleted setting the purge date");
                LogHelper.LogToFile("!!! Error in Deleted setting the purge date");
                return false;
            }

            Log("Removning Deleted Orders");

            StringBuilder sql = new StringBuilder();
            sql.AppendLine("IF OBJECT_ID('tempdb..#TempTable') IS NOT NULL DROP TABLE #TempTable");
            // Only details in a status flagged Deleted = 1 count, and the status lookup is not
            // limited to one portal.
            sql.AppendLine("SELECT OrderId, OrderDetailId INTO #TempTable FROM OrderDetail WHERE OrderDetailStatusId IN (SELECT OrderDetailStatusId FROM OrderDetailStatus WHERE Deleted = 1) AND  OrderId in (select orderid from [order] where OrderDate < @PurgeDate)");
            sql.AppendLine("DELETE FROM PrintedTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM PriceQuote WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM DocumentBackCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            // Each tracking table is cleared twice, once by OrderDetailId and once by OrderId.
            // Both deletes find their TrackingId through JobTicketTracking, so they come before
            // the two JobTicketTracking deletes.
            sql.AppendLine("DELETE FROM DocumentBackCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderId IN (SELECT OrderId FROM #TempTable))");
            sql.AppendLine("DELETE FROM DocumentFrontCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            sql.AppendLine("DELETE FROM DocumentFrontCoverTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderId IN (SELECT OrderId FROM #TempTable))");
            sql.AppendLine("DELETE FROM DocumentBodyTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable))");
            sql.AppendLine("DELETE FROM DocumentBodyTracking WHERE TrackingId IN (SELECT TrackingId FROM JobTicketTracking WHERE OrderId IN (SELECT OrderId FROM #TempTable))");
            sql.AppendLine("DELETE FROM CurrentTrackedOrderDetails WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM CurrentTrackedOrderDetails WHERE OrderId IN (SELECT OrderId FROM #TempTable)");
            sql.AppendLine("DELETE from OrderAdditionalPriceTracking WHERE OrderPriceId IN (SELECT OrderPriceId from OrderPriceTracking where OrderId in (select orderid FROM #TempTable))");
            // Uses OrderPriceTracking to find OrderPriceIds, so it must run before the
            // OrderPriceTracking delete.
            sql.AppendLine("DELETE from OrderItemPriceTracking where OrderPriceId in (select OrderPriceId from OrderPriceTracking where OrderId in (select orderid from #TempTable))");
            sql.AppendLine("DELETE FROM OrderItemPriceTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM OrderPriceTracking WHERE OrderId in (select orderid FROM #TempTable)");
            sql.AppendLine("DELETE FROM JobTicketTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM JobTicketTracking WHERE OrderId IN (SELECT OrderId FROM #TempTable)");
            sql.AppendLine("DELETE FROM OrderStatusTracking WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            sql.AppendLine("DELETE FROM [OrderDetail] WHERE OrderDetailId IN (SELECT OrderDetailId FROM #TempTable)");
            // Deletes each [Order] that has at least one qualifying detail, after its details have
            // been removed.
            sql.AppendLine("DELETE FROM [Order] WHERE OrderId in (select orderid FROM #TempTable)");
 
            return NonQuery(sql.ToString(), new SqlParameter("@PurgeDate", purgeDate.Date));
        }

        /// <summary>
        /// For each portal and each of its statuses flagged Archived, updates that portal's order
        /// details that are in a Complete status and belong to orders older than the cutoff. It
        /// moves them into the archived status and replaces ProductXml and Jdf with '.'. A failed
        /// update sets the result to false, but later pairs are still processed. A failure while
        /// reading the pairs returns false.
        /// </summary>
        static bool Completed(int days)
        {
            Log("Archiving Completed Jobs");
            
            // Set up the date to delete orders from
            DateTime purgeDate = DateTime.Now.AddDays(-days);

            // Build a string of the date 

            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            string purgeDateString = string.Empty;
            
            try
            {
                purgeDateString = purgeDate.Day + " " + purgeDate.ToString("MMMM") + " " + purgeDate.Year;
                Console.WriteLine("Deleting Completed orders older than " + purgeDateString);
                LogHelper.LogToFile("Deleting Completed orders older than " + purgeDateString);
            }
            catch (Exception)
            {
                Console.WriteLine("!!! Error in Completed setting the purge date");
                LogHelper.LogToFile("!!! Error in Completed setting the purge date");
                return false;
            }

            bool archived = true;
            try
            {
                /* We need a list of all the portals in the system */
                var connection = new SqlConnection(SqlDetails.ConnectionString);

                var myCommand = connection.CreateCommand();
                // Each row pairs a portal with one of its archived statuses. A portal with no
                // archived status gets no update.
                myCommand.CommandText = "SELECT p.PortalId,ods.OrderDetailStatusId FROM Portal p JOIN OrderDetailStatus ods ON ods.PortalId = p.PortalId WHERE ods.Archived = 1";
                myCommand.CommandTimeout = 999;
                connection.Open();

                // The open reader keeps this connection busy, so each update goes through NonQuery
                // on its own connection.
                using (SqlDataReader myReader = myCommand.ExecuteReader())
                {
                    while (myReader.Read())
                    {
                        Guid portalId = myReader.GetGuid(0);
                        Guid orderDetailStatusId = myReader.GetGuid(1);

                        // When a portal has several archived statuses, the pairs run in reader
                        // order. A detail moved by an earlier update matches a later one only if
                        // its new status is also flagged Complete.
                        archived &= NonQuery("UPDATE od SET od.ProductXml = '.',od.Jdf = '.', od.OrderDetailStatusId = @OrderDetailStatusId"
                        + " FROM OrderDetail od join [Order] o on od.OrderId = o.OrderId WHERE o.OrderDate < @PurgeDate"
                        + " AND o.PortalId = @PortalId AND OrderDetailStatusId IN (SELECT OrderDetailStatusId FROM OrderDetailStatus WHERE Complete = 1 )",
                        new SqlParameter("@OrderDetailStatusId", orderDetailStatusId),
                        new SqlParameter("@PurgeDate", purgeDate.Date),
                        new SqlParameter("@PortalId", portalId));
                    }
                }

                connection.Close();
            }
            catch (Exception ex)
            {
                LogHelper.LogToFile("!!! Unexpected error in Completed: " + ex.Message);
                return false;
            }
            return archived;
        }

        /// <summary>
        /// Reads the first column of each row as a Guid. No rows gives an empty list. Any failure,
        /// including a column that is not a non-null uniqueidentifier, is logged and gives null,
        /// which the callers treat as a reason to stop.
        /// </summary>
        static List<Guid> GetGuidList(string sql, params SqlParameter[] parameters)
        {
            try
            {
                var connection = new SqlConnection(SqlDetails.ConnectionString);
                var myCommand = connection.CreateCommand();
                myCommand.CommandText = sql;
                myCommand.CommandTimeout = 999;
                myCommand.Parameters.AddRange(parameters);
                connection.Open();

                // This local list hides the static returnList field. DeleteDocuments assigns the
                // result to that field.
                List<Guid> returnList = new List<Guid>();

                using (SqlDataReader myReader = myCommand.ExecuteReader())
                {
                    while (myReader.Read())
                    {
                        returnList.Add(myReader.GetGuid(0));
                    }
                }

                connection.Close();
                return returnList;
            }
            catch (Exception ex)
            {
                LogHelper.LogToFile("!!! Unexpected error in GetGuidList: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes every folder under DocumentsPath whose name parses as a GUID that is not a
        /// DocumentId in the Document table. Folders with other names are never touched. Returns
        /// false, deleting nothing, if the DocumentIds cannot be read; individual delete failures
        /// are only logged.
        /// </summary>
        static bool Orphaned()
        {
            Log("Looking for Orphaned Directories");

            dirs = new List<Guid>();
            OrphanedDirs = new List<Guid>();

            // Every DocumentId is loaded without a filter and compared in memory below.
            List<Guid> sqlDocumentIds = GetGuidList("SELECT DocumentId FROM Document");
            if (sqlDocumentIds == null) return false;

            // Only direct subfolders are examined, and Directory.GetDirectories throws if
            // DocumentsPath does not exist.
            foreach (var item in Directory.GetDirectories(DocumentsPath))
            {
                // The folder name is the text after the last separator, backslash or slash.
                var dir = item.Substring(item.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                Guid guidDir;
                // Guid.TryParse also accepts forms such as braces or 32 digits without hyphens.
                // The delete below rebuilds the name in hyphenated form, so for such folders it
                // targets that rebuilt name, not the folder's own text.
                if (Guid.TryParse(dir, out guidDir))
                {
                    dirs.Add(guidDir);
                }
            }

            // List.Contains scans every DocumentId for each folder, so the time grows with the
            // number of folders times the number of documents.
            foreach (var item in dirs)
            {
                if (!sqlDocumentIds.Contains(item))
                {
                    OrphanedDirs.Add(item);
                }
            }

            Log("Found " + OrphanedDirs.Count + " orphaned directories.");
            if (OrphanedDirs.Count > 0)
            {
                Log("Deleting the following directories:");
            }

            foreach (var toDelete in OrphanedDirs)
            {
                string directory = Path.Combine(DocumentsPath, toDelete.ToString());
                LogHelper.LogToFile(directory);
                try
                {
                    FileHelper.DeleteDirectory(directory, true);

                }
                catch (Exception ex)
                {
                    LogHelper.LogToFile("!!! Error in Orphaned deleting directory " + directory);
                    LogHelper.LogToFile(ex.Message);
                }
            }

            return true;
        }

        /// <summary>
        /// Logs the end of an -all run.
        /// </summary>
        static void LogCompleted()
        {
            // DateTime.Now is formatted with the thread's culture, which each purge method sets to
            // en-GB when it runs.
            Log("Completed - " + DateTime.Now);
        }


    }
}
