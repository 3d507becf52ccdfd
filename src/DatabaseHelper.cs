/*
 * Reads the global document-directory setting from a SQL Server configuration table. It returns an
 * empty string when no row matches or any error occurs, and errors are logged.
 */
using System;
using System.Data.SqlClient;

namespace SkylinePurge
{
    class DatabaseHelper
    {
        public static string GetDownloadDirectory(string sqlConnection)
        {
            var returnValue = string.Empty;

            try
            {
                using (var dbConn = new SqlConnection(sqlConnection))
                {
                    var dbCommand = dbConn.CreateCommand(); 
                    // The PortalId filter keeps only the setting not tied to a portal. If several
                    // rows match, the loop keeps the last one read.
                    dbCommand.CommandText = "SELECT Value FROM Configuration WHERE [Key] = 'Document.Directory' AND PortalId IS NULL";
                    dbCommand.CommandTimeout = 999;

                    dbConn.Open();
                        
                    using (var dr = dbCommand.ExecuteReader())
                        while (dr.Read())
                        {
                            returnValue = dr.GetString(0);
                        }
                        
                    dbConn.Close();
                }
            }
            catch (Exception ex)
            {
                // Log
                LogHelper.LogToFile(ex.Message);
            }

            return returnValue;
        }
    }
}
