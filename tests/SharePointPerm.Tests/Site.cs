/*
 * Before any test runs, points environment variables at the sample site description and the
 * PowerShell modules in the nearest stubs folder. It also creates a fresh SQLite database for each
 * test, reads rows back as text, and scans into a database the way the application does.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Globals and SPPerm's PowerShell engine are static: scans must not run side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePointPerm.Tests
{
    /// <summary>
    /// The sample site description in stubs/ for the SharePoint stand-ins, and local database files
    /// </summary>
    internal static class Site
    {
        public const string strUrl = "http://localhost/sites/demo";
        public const string strMissingUrl = "http://localhost/sites/missing";
        public const string strSqlServer = "(localdb)\\MSSQLLocalDB";

        /// <summary>
        /// ModuleInitializer makes Init run once, before any test code in the assembly is used.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            string strDir = AppContext.BaseDirectory;
            // Moves up one folder at a time from the output folder until a folder holds stubs.
            // TrimEnd stops a trailing slash from leaving GetDirectoryName on the same folder.
            while (!Directory.Exists(Path.Combine(strDir, "stubs")))
                strDir = Path.GetDirectoryName(strDir.TrimEnd('/'));
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN", Path.Combine(strDir, "stubs", "sample-site.json"));
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(strDir, "stubs", "Modules"));
        }

        public static string NewLocalDb()
        {
            // A GUID name gives each test its own file, and running LocalDatabase.sql creates the
            // tables in it.
            string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            Query(strPath, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LocalDatabase.sql")));
            return strPath;
        }

        /// <summary>
        /// Opens a new connection for each call and returns each row as an array of strings.
        /// Running the schema script returns an empty list.
        /// </summary>
        public static List<string[]> Query(string strPath, string strQuery)
        {
            List<string[]> rows = new List<string[]>();
            using (SQLiteConnection objConnection = new SQLiteConnection("Data Source=" + strPath))
            {
                objConnection.Open();
                using (SQLiteCommand objCommand = new SQLiteCommand(strQuery, objConnection))
                using (SQLiteDataReader objReader = objCommand.ExecuteReader())
                {
                    while (objReader.Read())
                    {
                        string[] row = new string[objReader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = Convert.ToString(objReader.GetValue(i)).Trim();
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// A scan as the auditing application runs it; returns StartScan's text
        /// </summary>
        public static string Scan(bool bIsOnline, string strUser, string strDb, params string[] arrSites)
        {
            SPPerm objScan = new SPPerm();
            // The password is passed through SPPerm.EncryptString before InitSetting gets it, the
            // form the scan is given it in.
            objScan.InitSetting("Tests", "", strUser, "password", bIsOnline, strSqlServer, "SPPermTests", "sa", SPPerm.EncryptString("secret"), false, 60, 60, DateTime.Now.Ticks);
            objScan.m_strSiteCollList.AddRange(arrSites);
            return objScan.StartScan(1, strDb);
        }
    }
}
