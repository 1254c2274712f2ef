/*
 * Makes a fresh local SQLite file from the schema script, runs one scan of the site collections
 * named on the command line into it, and prints every row of All_Records. The first eight
 * arguments go to InitSetting, and every argument from the ninth on is a site collection URL.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SharePointPerm;

namespace Example
{
    /// <summary>
    /// Does the auditing application's part: one scan of the given site collections into a local SQLite file
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Nine arguments means the eight settings plus at least one site collection URL.
            if (args.Length < 9)
            {
                Console.WriteLine("usage: Example <SharePoint server, empty: this machine> <user> <password> <online: true|false> <SQL Server> <database> <SQL user> <SQL password> <site collection URL>...");
                return 1;
            }

            // the local file, made from the schema that ships with the library
            string strLocalDb = Path.GetFullPath("SharePointPerm.db");
            // Deleting first means each run starts from a file that holds only what the schema
            // script creates.
            File.Delete(strLocalDb);
            using (SQLiteConnection objConnection = new SQLiteConnection("Data Source=" + strLocalDb))
            {
                objConnection.Open();
                // The script is read from the program's folder, while the database file lies in
                // the current directory.
                using (SQLiteCommand objCommand = new SQLiteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LocalDatabase.sql")), objConnection))
                {
                    objCommand.ExecuteNonQuery();
                }
            }

            SPPerm objScan = new SPPerm();
            // the application stores the SQL Server password obfuscated
            string strErr = objScan.InitSetting("Example", args[0], args[1], args[2], bool.Parse(args[3]), args[4], args[5], args[6],
                                                SPPerm.EncryptString(args[7]), false, 60, 60, DateTime.Now.Ticks);
            // The scan goes on whatever InitSetting returns; its text is only printed.
            Console.WriteLine("InitSetting: " + strErr);
            objScan.m_strSiteCollList.AddRange(args.Skip(8));
            Console.WriteLine("StartScan: " + objScan.StartScan(1, strLocalDb));
            Console.WriteLine("m_bPreserveLocalDb: " + objScan.m_bPreserveLocalDb);

            // A second connection reopens the same file after StartScan, so the dump shows what
            // the scan wrote.
            using (SQLiteConnection objConnection = new SQLiteConnection("Data Source=" + strLocalDb))
            {
                objConnection.Open();
                using (SQLiteCommand objCommand = new SQLiteCommand("SELECT * FROM All_Records", objConnection))
                using (SQLiteDataReader objReader = objCommand.ExecuteReader())
                {
                    // A header of column names comes first, then each row's values, joined by " |
                    // ".
                    Console.WriteLine(string.Join(" | ", Enumerable.Range(0, objReader.FieldCount).Select(objReader.GetName)));
                    while (objReader.Read())
                    {
                        Console.WriteLine(string.Join(" | ", Enumerable.Range(0, objReader.FieldCount).Select(objReader.GetValue)));
                    }
                }
            }
            return 0;
        }
    }
}
