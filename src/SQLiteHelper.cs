/*
 * Wraps one SQLite connection to a local database file. CreateDataBase makes a fresh file, opens
 * it and creates two main tables with indexes plus a descriptor table, while the public
 * OpenConnection attaches to a file that already exists. Rows go in through InsertIntoDb,
 * optionally between BeginTransaction and CommitTransaction. Almost every method catches its own
 * exceptions and appends the message to an error string, so callers check GetError instead of
 * catching.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace SharePointPerm
{
    class SQLiteHelper : IDisposable
    {
        #region Member Variables
        /// <summary>
        /// Shared by all methods; it is null until SetConnection or the public OpenConnection
        /// creates it.
        /// </summary>
        private SQLiteConnection sql_con;
        private SQLiteCommand sql_cmd;
        /// <summary>
        /// Holds the transaction from BeginTransaction; CommitTransaction needs that call first, or
        /// it only records an error.
        /// </summary>
        private SQLiteTransaction sql_transact;
        private SQLiteDataReader sql_DataReader;
        /// <summary>
        /// Each caught exception adds its message plus a newline, so this text grows over the
        /// object's lifetime.
        /// </summary>
        private string m_strError = "";
        #endregion
        #region IDisposable Methods

        public void Dispose()
        {         
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only managed disposal closes the connection. The finalizer passes false and touches no
        /// other objects, because they may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if ( disposing )
            {
                sql_con?.Dispose();
            }
        }

        ~SQLiteHelper()
        {
           Dispose(false);
        }
        #endregion IDisposable Methods

        #region Private Methods
        private void SetConnection(string dbName)
        {
            try
            {
                if (!File.Exists(dbName))
                    File.Delete(dbName);

                // Creates an empty database file at dbName before the connection string is built.
                SQLiteConnection.CreateFile(dbName);

                // The connection is only built here; CreateDataBase opens it afterwards.
                sql_con = new SQLiteConnection("Data Source=" + dbName + 
                                               ";Version=3;New=False;Compress=True;cache=shared;");
            }
            catch (FileLoadException e)
            {
                m_strError += e.Message + "\n";
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Each call disposes and replaces the previous command. Failures are only recorded in
        /// m_strError, and the result is true in every case, so failures show only through
        /// GetError.
        /// </summary>
        private bool ExecuteQuery(string txtQuery)
        {
            try
            {
                sql_cmd?.Dispose();
                sql_cmd = sql_con.CreateCommand();
                sql_cmd.CommandText = txtQuery;
                sql_cmd.ExecuteNonQuery();
            }
            catch(Exception e)
            {
                m_strError += e.Message + "\n";
            }
            return true;
        }

        private void CreateTable()
        {
            try
            {
                // Schema for object rows; ObjectPath gets an index in the next statement.
                string query = @"CREATE TABLE PER_SEC_MAIN_FSA_VER2017 ( 
				ObjectPath TEXT,
				ObjectClass INT,
				ScanTime TEXT,
				LastAccess TEXT,
				bEveryone TEXT,
				InheritenceBroken TEXT,
				ServerName TEXT,
				Owner TEXT,
				NTSecurity TEXT,
				InheritedFrom TEXT,
				ScanName TEXT,
				ObjectSize BIGINT,
				Reserve1 TEXT,
				Reserve2 TEXT,
				Reserve3 TEXT,
				ReserveMax1 TEXT,
				ReserveMax2 TEXT,
				ReserveInt1 INT,
				ReserveInt2 INT)";
                ExecuteQuery(query);

                query = @"CREATE INDEX path_index ON PER_SEC_MAIN_FSA_VER2017 (ObjectPath)";
	            ExecuteQuery(query);

                query = @"CREATE TABLE PER_SEC_SHARE_PER_VER2017 ( 
					    ShareName TEXT,
					    ScanTime TEXT,
					    ServerName TEXT,
					    ShareSecurity TEXT,
					    ScanName TEXT,
					    LogicalPath TEXT,
					    Reserve1 TEXT,
					    Reserve2 TEXT,
					    Reserve3 TEXT,
					    ReserveMax1 TEXT,
					    ReserveMax2 TEXT,
					    ReserveInt1 INT,
					    ReserveInt2 INT)";
                ExecuteQuery(query);

                query = @"CREATE INDEX share_index ON PER_SEC_SHARE_PER_VER2017 (ShareName)";
	            ExecuteQuery(query);

                // ID is not declared as a key, so the same ID can be inserted more than once.
                query = @"CREATE TABLE tblOBJECTNTFS (
					    ID INT, 
					    CheckSum INT, 
					    Length INT, 
					    Descriptor TEXT)";
                ExecuteQuery(query);
            }
            catch(Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }
        #endregion

        #region Public Methods
        public void OpenConnection(string dbName)
        {
            try
            {
                sql_con = new SQLiteConnection("Data Source=" + dbName + ";Version=3;New=False;Compress=True;cache=shared;");
                sql_con.Open();
                ExecuteQuery("PRAGMA synchronous = off;PRAGMA journal_mode = MEMORY; "); 

            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        /// <summary>
        /// Private overload for a connection that SetConnection has already built.
        /// </summary>
        private void OpenConnection()
        {
            try
            {
                sql_con.Open();
                ExecuteQuery("PRAGMA synchronous = off;PRAGMA journal_mode = MEMORY; ");
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        public void CloseConnection()
        {
            try
            {
                sql_con.Close();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }


        /// <summary>
        /// Returns true once all three steps have run, even if one of them recorded an error,
        /// because each step catches its own exceptions.
        /// </summary>
        public bool CreateDataBase(string dbName)
        {
            bool bRet = false;

            try
            {
                SetConnection(dbName);
                OpenConnection();
                CreateTable();
                bRet = true;
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }

            return bRet;
        }

        public void InsertIntoDb(string strTableName, string strColValues)
        {
            string strQuery;

            // strColValues is spliced in as raw SQL, so callers must quote and escape text values
            // themselves, as GetNtfsId does.
            strQuery = "INSERT into " + strTableName + " VALUES ( " + strColValues + " )";
            ExecuteQuery(strQuery);
        }
		
		internal void CommitTransaction()
        {
            try
            {
                sql_transact.Commit();
            }
            catch(Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        internal void BeginTransaction()
        {
            try
            {
                sql_transact = sql_con.BeginTransaction();
            }
            catch(Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }
        
        /// <summary>
        /// Writes one row to tblOBJECTNTFS. Doubling single quotes keeps the descriptor inside its
        /// SQL literal, so a'b is sent as 'a''b'. A null descriptor becomes an empty string.
        /// </summary>
        internal void GetNtfsId(int nId, uint iNTFSCheckSum, int iNTFSLength, string strSecurityDescriptor)
        {
            string strTableName = "tblOBJECTNTFS";
            string strColValues;

            strColValues = nId.ToString() + "," +
                           iNTFSCheckSum.ToString() + "," +
                           iNTFSLength.ToString() + ",'" +
                           (strSecurityDescriptor ?? string.Empty).Replace("'", "''") +
                           "'";

            InsertIntoDb(strTableName, strColValues);
        }
        #endregion

        /// <summary>
        /// Returns every message collected since the object was created; an empty string means
        /// nothing has failed.
        /// </summary>
        internal string GetError()
        {
            return m_strError;
        }
    }
}
