/*
 * Holds one SqlConnection to a SQL Server instance that stores permission scan data. The full
 * constructor connects to the server, creates the named database if it is missing, switches the
 * connection into it, and then creates the tables and stored procedures that later calls depend
 * on. After that, callers run statements through ExecuteQuery, read identity values back from the
 * get-or-create procedures through ExecuteAndRetrieveId, and push whole DataTables into tables
 * with SqlBulkCopy. All instance methods work through m_SecuritySqlConnection and catch their
 * failures, recording the text in m_strErrMsg instead of throwing. Connection and ID-lookup
 * failures also go to a size-capped text log via the static WriteErrorLog.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO;

namespace SharePointPerm
{
    public class CSqlDataBase
    {
        /// <summary>
        /// Returns true only when a connection object exists and its State is Open, so it reports
        /// false before any connect, after a failed Open (the new object stays Closed) and after
        /// CloseConnection.
        /// </summary>
        public bool IsOpen()
        {
            if (m_SecuritySqlConnection != null && m_SecuritySqlConnection.State == ConnectionState.Open)
            { return true; }
            return false;
        }

        /// <summary>
        /// Runs a statement that returns no rows on the shared connection and turns any exception
        /// into a false result, with the text in m_strErrMsg. The message is cleared first, so
        /// afterwards it describes only this call; CreateProcedure, CreateDatabase and
        /// CleanOldRecords all rely on this non-throwing behaviour.
        /// </summary>
        public bool ExecuteQuery(string strQuery)
        {
            m_strErrMsg = "";
            try
            {
                // Serialises ExecuteQuery calls made on one instance; lockThis is taken nowhere
                // else in the class.
                lock (lockThis)
                {
                    SqlCommand objSqlCommand = new SqlCommand(strQuery, m_SecuritySqlConnection);
                    // m_nQueryTimeOut is used unclamped here; with the four-argument constructor
                    // it stays 0, which SqlCommand treats as no time limit.
                    objSqlCommand.CommandTimeout = m_nQueryTimeOut;
                    objSqlCommand.ExecuteNonQuery();
                }
            }
            catch (Exception exception)
            {
                m_strErrMsg = exception.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes the shared connection; a failure is appended to m_strErrMsg with a newline
        /// instead of replacing it, so an earlier error stays in front of the new one.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                m_SecuritySqlConnection.Close();
            }
            catch (Exception exception)
            {
                m_strErrMsg = m_strErrMsg + exception.Message + "\n";
            }
        }

        /// <summary>
        /// Bulk-copies every row of objDtTable into strTableName, mapping source column ordinal i
        /// to destination ordinal i, so the DataTable's column order must match the table's. It
        /// returns true only when WriteToServer completes; on failure the exception text goes to
        /// m_strErrMsg and the result stays false.
        /// </summary>
        public bool UpdateObjectDetails(DataTable objDtTable, int nColumnCount, string strTableName)
        {
            bool result = false;

            try
            {
                // The copy runs on the existing open connection, so rows land in whichever
                // database that connection currently uses, normally the one selected by
                // CreateDatabase.
                SqlBulkCopy bulk = new SqlBulkCopy(m_SecuritySqlConnection);

                // The bulk-copy timeout never drops below 60 seconds: a configured 30 becomes 60,
                // 120 stays 120, and 0 also becomes 60 rather than meaning unlimited.
                if (m_nQueryTimeOut < 60)
                {
                    bulk.BulkCopyTimeout = 60;
                }
                else
                {
                    bulk.BulkCopyTimeout = m_nQueryTimeOut;
                }

                for (int loopVar = 0; loopVar < objDtTable.Columns.Count; loopVar++)
                {
                    bulk.ColumnMappings.Add(loopVar, loopVar);
                }

                // Rows are sent in batches of 10000, so 25000 rows go to the server as 10000,
                // 10000 and 5000.
                bulk.BatchSize = 10000;
                bulk.DestinationTableName = strTableName;
                bulk.WriteToServer(objDtTable);

                result = true;

            }
            catch (Exception exception)
            {
                m_strErrMsg = exception.Message;
            }

            return result;
        }

        /// <summary>
        /// Bulk-copies the file rows into tblItemSP and then the folder rows into tblContainerSP
        /// with one SqlBulkCopy, skipping a null table. Each ref flag is set to true only after its
        /// table was written and is never set to false here, so callers must initialise them. If
        /// the file copy throws, the folder copy is not attempted and its flag keeps the value it
        /// came in with.
        /// </summary>
        public void SQLBulkInsertion(DataTable m_Foldertable, DataTable m_FileTable, ref bool bFileTableSuccess, ref bool bFolderTableSuccess)
        {
            try
            {
                SqlBulkCopy bulk = new SqlBulkCopy(m_SecuritySqlConnection);
                if (m_nQueryTimeOut < 60)
                {
                    bulk.BulkCopyTimeout = 60;
                }
                else
                {
                    bulk.BulkCopyTimeout = m_nQueryTimeOut;
                }

                // Ordinals 1 to 20 are mapped one to one and ordinal 0 is left out; in tblItemSP
                // and tblContainerSP as CreateTable defines them, ordinal 0 is the IDENTITY key,
                // so the server numbers new rows and the source's first column is not copied. Each
                // source table therefore needs at least 21 columns in the destination's order.
                bulk.ColumnMappings.Add(1, 1);
                bulk.ColumnMappings.Add(2, 2);
                bulk.ColumnMappings.Add(3, 3);
                bulk.ColumnMappings.Add(4, 4);
                bulk.ColumnMappings.Add(5, 5);
                bulk.ColumnMappings.Add(6, 6);
                bulk.ColumnMappings.Add(7, 7);
                bulk.ColumnMappings.Add(8, 8);
                bulk.ColumnMappings.Add(9, 9);
                bulk.ColumnMappings.Add(10, 10);
                bulk.ColumnMappings.Add(11, 11);
                bulk.ColumnMappings.Add(12, 12);
                bulk.ColumnMappings.Add(13, 13);
                bulk.ColumnMappings.Add(14, 14);
                bulk.ColumnMappings.Add(15, 15);
                bulk.ColumnMappings.Add(16, 16);
                bulk.ColumnMappings.Add(17, 17);
                bulk.ColumnMappings.Add(18, 18);
                bulk.ColumnMappings.Add(19, 19);
                bulk.ColumnMappings.Add(20, 20);

                if (m_FileTable != null)
                {
                    // One mapping serves both tables because both have 21 columns and differ only
                    // at ordinal 13, which is OBJECTSIZE in tblItemSP and TYPE in tblContainerSP.
                    bulk.DestinationTableName = "tblItemSP";
                    bulk.WriteToServer(m_FileTable);
                    // Set only after WriteToServer returned, so true means the whole file table
                    // was sent.
                    bFileTableSuccess = true;
                }

                if (m_Foldertable != null)
                {
                    bulk.DestinationTableName = "tblContainerSP";
                    bulk.WriteToServer(m_Foldertable);
                    bFolderTableSuccess = true;
                }
            }
            catch (Exception exception)
            {
                m_strErrMsg = exception.Message;
            }
        }

        #region

        /// <summary>
        /// Full setup: stores the settings, opens a server-level connection and, only if that
        /// works, creates or selects the database; tables and procedures are created only when
        /// CreateDatabase returns true. Failures still leave a constructed object with the reason
        /// in m_strErrMsg, so callers check IsOpen or the message. Because CreateProcedure clears
        /// m_strErrMsg at its end, an error from CreateTable is no longer visible after a complete
        /// run.
        /// </summary>
        public CSqlDataBase(string strDatabaseName, string strDataBaseServerIP, string strUserName, string strPassword, bool bIntegratedSecurity, int nQueryTimeOut, int iConnTimeOut)
        {
            m_strDatabaseName = strDatabaseName;
            m_strDataBaseServerIP = strDataBaseServerIP;
            m_strUserName = strUserName;
            m_strPassword = strPassword;
            m_bIntegratedSecurity = bIntegratedSecurity;
            m_nQueryTimeOut = nQueryTimeOut;
            m_iConnTimeOut = iConnTimeOut;

            // MakeSQLConnection returns false instead of throwing, so an unreachable server skips
            // every setup step below.
            if (MakeSQLConnection())
            {
                if (CreateDatabase(strDatabaseName))
                {
                    CreateTable();
                    CreateProcedure();
                }
            }
        }

        private bool m_bIntegratedSecurity;
        /// <summary>
        /// Feeds SqlCommand timeouts in ExecuteQuery as given and, raised to at least 60 seconds,
        /// the bulk-copy timeouts; m_iConnTimeOut is raised the same way to become the connect
        /// timeout in MakeSQLConnection.
        /// </summary>
        private int m_nQueryTimeOut;
        private int m_iConnTimeOut;
        private string m_strErrorFilePath = "C:\\Program Files (x86)\\SysazoAuditor Suite\\SPLogFile.txt";
        /// <summary>
        /// Empty until CreateDatabase sets it; only OpenDataBaseConnection uses it as the Initial
        /// Catalog.
        /// </summary>
        private string m_strDatabaseName = "";
        private string m_strDataBaseServerIP = "";
        private string m_strUserName = "";
        private string m_strPassword = "";
        /// <summary>
        /// Public last-error text read by callers; most methods clear it when they start and
        /// overwrite it on failure, so it reflects the latest failing step.
        /// </summary>
        public string m_strErrMsg = "";
        /// <summary>
        /// The single connection shared by every instance method; MakeSQLConnection and
        /// OpenDataBaseConnection each assign a new object to it.
        /// </summary>
        private SqlConnection m_SecuritySqlConnection;

        private object lockThis = new object();

        /// <summary>
        /// Connection-only setup: no database name is set, so the connection opens in the login's
        /// default database and nothing is created. Both timeouts stay 0, so the connect timeout is
        /// raised to 60 seconds and ExecuteQuery commands run without a time limit.
        /// </summary>
        public CSqlDataBase(string strDataBaseServerIP, string strUserName, string strPassword, bool bIntegratedSecurity)
        {

            m_strDataBaseServerIP = strDataBaseServerIP;
            m_strUserName = strUserName;
            m_strPassword = strPassword;
            m_bIntegratedSecurity = bIntegratedSecurity;
            MakeSQLConnection();
        }

        /// <summary>
        /// Builds a connection string that names m_strDatabaseName as Initial Catalog and opens a
        /// new connection with it. Unlike MakeSQLConnection it sets no connect timeout, so the
        /// builder's default applies, and it logs only a failure message, not the connection
        /// string.
        /// </summary>
        private bool OpenDataBaseConnection()
        {
            m_strErrMsg = "";

            try
            {

                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();

                sqlBuilder.InitialCatalog = m_strDatabaseName;
                sqlBuilder.DataSource = m_strDataBaseServerIP;

                if (m_bIntegratedSecurity)
                {
                    sqlBuilder.IntegratedSecurity = true;
                }
                else
                {
                    sqlBuilder.UserID = m_strUserName;
                    sqlBuilder.Password = m_strPassword;
                }

                string strSqlConnectionString = sqlBuilder.ConnectionString;
                if (sqlBuilder.IntegratedSecurity)
                {
                    // The builder writes integrated security as Integrated Security=True; the text
                    // is swapped for SSPI, which SqlClient accepts as the same setting.
                    strSqlConnectionString = strSqlConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }
                m_SecuritySqlConnection = new SqlConnection(strSqlConnectionString);
                m_SecuritySqlConnection.Open();
            }
            catch (Exception exception)
            {
                m_strErrMsg = exception.Message;
                WriteErrorLog(m_strErrMsg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a connection to the server without an Initial Catalog, using Windows
        /// authentication or the stored user name and password. The connection string is logged
        /// before Open is tried, so the log shows what was attempted even when Open then fails.
        /// </summary>
        private bool MakeSQLConnection()
        {
            m_strErrMsg = "";

            try
            {
                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();

                sqlBuilder.DataSource = m_strDataBaseServerIP;
                if (m_bIntegratedSecurity)
                {
                    sqlBuilder.IntegratedSecurity = true;
                }
                else
                {
                    sqlBuilder.UserID = m_strUserName;
                    sqlBuilder.Password = m_strPassword;
                }
                // Connect timeout is at least 60 seconds: 0 or 15 become 60, 90 stays 90.
                if (m_iConnTimeOut < 60)
                {
                    sqlBuilder.ConnectTimeout = 60;
                }
                else
                {
                    sqlBuilder.ConnectTimeout = m_iConnTimeOut;
                }

                string strSqlConnectionString = sqlBuilder.ConnectionString;
                if (sqlBuilder.IntegratedSecurity)
                {
                    strSqlConnectionString = strSqlConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }
                // A second builder parses the final string so the password can be replaced by
                // asterisks for the log without changing the string used to connect; with
                // integrated security the password is empty and nothing is masked.
                SqlConnectionStringBuilder logBuilder = new SqlConnectionStringBuilder(strSqlConnectionString);
                if (!string.IsNullOrEmpty(logBuilder.Password))
                {
                    logBuilder.Password = "*****";
                }
                WriteErrorLog(logBuilder.ConnectionString);

                m_SecuritySqlConnection = new SqlConnection(strSqlConnectionString);
                m_SecuritySqlConnection.Open();
            }
            catch (Exception exception)
            {
                // The two provider errors the client reports when the server cannot be reached are
                // collapsed into one short message; every other error keeps its own text.
                if (exception.Message.Contains("provider: Named Pipes Provider, error: 40") || exception.Message.Contains("provider: TCP Provider, error: 0"))
                {
                    m_strErrMsg = "Unable to access SQL server.";
                }
                else
                {
                    m_strErrMsg = exception.Message;
                }
                WriteErrorLog(m_strErrMsg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the stored procedures used by later calls, each through ExecuteQuery. CREATE
        /// PROCEDURE fails when the name already exists, so on a database that already has them
        /// ExecuteQuery records the error, the existing definition stays unchanged and the next
        /// procedure is still tried.
        /// </summary>
        internal void CreateProcedure()
        {
            // Get-or-create for a scan row keyed by SCAN_NAME: a missing name is inserted
            // (TenantName goes into WEBAPPNAME) and its identity taken from @@IDENTITY, while an
            // existing row gets time, servers, DC and WEBAPPNAME updated. Either way the ID comes
            // back as a one-value result set, which ExecuteAndRetrieveId reads through
            // ExecuteScalar.
            string strQuery =
              @"CREATE PROCEDURE [dbo].[sp_GetScanIDByNameSP]
				( 
					@SCAN_NAME	[nvarchar] (255) ='', 
					@SCAN_TIME 	NVARCHAR(50) = NULL, 
					@SPSERVERS NVARCHAR(1024) = NULL, 
					@DC_ID		INTEGER,
                    @TenantName NVARCHAR(1024) = NULL
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @SCAN_ID INTEGER 
					SELECT @SCAN_ID	= (SELECT TOP 1 SCAN_ID FROM dbo.tblScanSP WHERE SCAN_NAME = @SCAN_NAME) 
					if @SCAN_ID is NULL 
						BEGIN 
							INSERT INTO dbo.tblScanSP
								([SCAN_NAME],
                                [SCAN_TIME],
                                [SPSERVERS],
                                [DC_ID],
                                [WEBAPPNAME])
							VALUES ( 
								@SCAN_NAME, 
								@SCAN_TIME, 
								@SPSERVERS,
								@DC_ID,
                                @TenantName
							)
							SET @SCAN_ID = @@IDENTITY
						END
					ELSE
					BEGIN
						UPDATE dbo.tblScanSP SET SCAN_TIME = @SCAN_TIME, SPSERVERS= @SPSERVERS, DC_ID = @DC_ID, WEBAPPNAME = @TenantName WHERE SCAN_ID = @SCAN_ID AND SCAN_NAME = @SCAN_NAME
					END
					SELECT @SCAN_ID
				END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Get-or-create for a domain controller keyed by both domain name and DC address or
            // name; an existing row is returned without any update.
            strQuery =
              @"CREATE PROCEDURE [dbo].[sp_GetDCIDByNameSP]
				( 
					@DomainName	[nvarchar] (255) ='', 
					@DC_IP_or_NAME	[nvarchar] (255) ='' 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @DCID INTEGER 
					SELECT @DCID 	= (SELECT TOP 1 DC_ID FROM dbo.tblDCInfoSP WHERE DomainName = @DomainName AND DC_IP_or_NAME = @DC_IP_or_NAME) 
					if @DCID is NULL 
						BEGIN 
							INSERT INTO dbo.tblDCInfoSP ( 
								[DomainName], 
								[DC_IP_or_NAME] 
								) 
							VALUES ( 
								@DomainName, 
								@DC_IP_or_NAME 
							) 
							SET @DCID = @@IDENTITY 
						END 
					SELECT @DCID 
				END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Get-or-create for a site collection within one scan, keyed by SCAN_ID and SPNAME;
            // for an existing row only TYPE can really change, because the update writes SPNAME
            // back with the value it was found by.
            strQuery =
              @"CREATE PROCEDURE [dbo].[sp_GetSiteCollectionIDSP]
				( 
                    @SCAN_ID INTEGER,
					@SPNAME NVARCHAR(255) = NULL, 
                    @TYPE INTEGER
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @SPNAME_ID INTEGER 
					SELECT @SPNAME_ID	= (SELECT TOP 1 SPNAME_ID FROM dbo.tblSiteCollectionSP WHERE SCAN_ID = @SCAN_ID AND SPNAME = @SPNAME) 
					if @SPNAME_ID is NULL 
						BEGIN 
							INSERT INTO [dbo].[tblSiteCollectionSP]
                                                ([SCAN_ID]
                                               ,[SPNAME]
                                               ,[TYPE])
                                         VALUES
                                               (@SCAN_ID
                                               ,@SPNAME
                                               ,@TYPE
                                               )
							SET @SPNAME_ID = @@IDENTITY
						END
					ELSE
					BEGIN
						UPDATE dbo.tblSiteCollectionSP SET SPNAME = @SPNAME, TYPE= @TYPE WHERE SCAN_ID = @SCAN_ID AND SPNAME_ID = @SPNAME_ID
					END
					SELECT @SPNAME_ID
				END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Get-or-create for an owner within one scan, keyed by owner name and scan ID; the
            // owner type is written only when the row is inserted.
            strQuery =
                @"CREATE PROCEDURE [dbo].[sp_GetOwnerIDByNameSP] 
				( 
					@Scan_ID	[INT], 
					@OwnerName	[nvarchar] (255) ='', 
					@OwnerType	[INT] 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @OwnerID INTEGER 
					SELECT @OwnerID 	= (SELECT TOP 1 Owner_ID FROM dbo.tblOwnerSP WHERE Owner_NAME = @OwnerName AND SCAN_ID = @Scan_ID) 
					if @OwnerID is NULL 
						BEGIN 
							INSERT INTO dbo.tblOwnerSP( 
								[SCAN_ID], 
								[Owner_NAME], 
								[TYPE] 
								) 
							VALUES ( 
								@Scan_ID, 
								@OwnerName, 
								@OwnerType 
							) 
							SET @OwnerID = @@IDENTITY 
						END 
						SELECT @OwnerID 
				END";

            try
            {
                this.ExecuteQuery(strQuery);

            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Get-or-create for a role definition within one scan, keyed by NAME and SCAN_ID; an
            // existing row has BASEPERMISSIONS and TYPE refreshed, and new rows start with both
            // reserve columns at 0.
            strQuery =
                @"CREATE PROCEDURE [dbo].[sp_GetRoleDefIDSP]
				( 
					@ID	[nvarchar] (255) ='', 
					@NAME 	NVARCHAR(50) = NULL, 
					@BASEPERMISSIONS NVARCHAR(max) = NULL, 
                    @TYPE 	NVARCHAR(1024) = NULL, 
					@SCAN_ID		INTEGER 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @PERM_ID INTEGER 
					SELECT @PERM_ID	= (SELECT TOP 1 PERM_ID FROM dbo.tblRoleDefinitionsSP WHERE NAME = @NAME AND SCAN_ID = @SCAN_ID) 
					if @PERM_ID is NULL 
						BEGIN 
							INSERT INTO [dbo].[tblRoleDefinitionsSP]
                                               ([ID]
                                               ,[NAME]
                                               ,[BASEPERMISSIONS]
                                               ,[TYPE]
                                               ,[SCAN_ID]
                                               ,[RESERVE1]
                                               ,[RESERVE2])
                                         VALUES
                                               (@ID
                                               ,@NAME
                                               ,@BASEPERMISSIONS
                                               ,@TYPE
                                               ,@SCAN_ID
                                               ,0
                                               ,0)
							SET @PERM_ID = @@IDENTITY
						END
					ELSE
					BEGIN
						UPDATE dbo.tblRoleDefinitionsSP SET BASEPERMISSIONS= @BASEPERMISSIONS, TYPE = @TYPE WHERE SCAN_ID = @SCAN_ID AND NAME = @NAME
					END
					SELECT @PERM_ID
				END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Lookup-only counterpart of sp_GetRoleDefIDSP that returns NULL on a miss;
            // ExecuteAndRetrieveId then receives DBNull, cannot convert it to int, and reports -1
            // with false.
            strQuery =
                @"CREATE PROCEDURE [dbo].[sp_GetRoleDefIDByNameSP]
				( 
					@NAME 	NVARCHAR(50) = NULL, 
					@SCAN_ID		INTEGER 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @PERM_ID INTEGER 
					SELECT @PERM_ID	= (SELECT TOP 1 PERM_ID FROM dbo.tblRoleDefinitionsSP WHERE NAME = @NAME AND SCAN_ID = @SCAN_ID) 
					SELECT @PERM_ID
				END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Get-or-create for a user or group within one scan, keyed by NAME and SCAN_ID; unlike
            // the scan and role procedures it never updates an existing row, so later member lists
            // are not written back through it. New rows get empty text and 0 in the reserve
            // columns.
            strQuery =
               @"CREATE PROCEDURE [dbo].[sp_GetUserGroupSPIDSP]
				( 
                    @SCAN_TIME 	NVARCHAR(50) = NULL, 
					@NAME 	NVARCHAR(255) = NULL, 
                    @TYPE   INTEGER,
                    @SID NVARCHAR(1024) = NULL,
                    @Member  NVARCHAR(max) = NULL, 
                    @MemberOf    NVARCHAR(max) = NULL,
                    @SCAN_ID		INTEGER 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @USERGP_ID INTEGER 
					SELECT @USERGP_ID	= (SELECT TOP 1 USERGP_ID FROM dbo.tblUserGroupSP WHERE NAME = @NAME AND SCAN_ID = @SCAN_ID) 
					if @USERGP_ID is NULL 
						BEGIN 
							INSERT INTO [dbo].[tblUserGroupSP]
                                   ([SCAN_TIME]
                                   ,[Name]
                                   ,[TYPE]
                                   ,[SID]
                                   ,[Member]
                                   ,[MemberOf]
                                   ,[SCAN_ID]
                                   ,[RESERVE1]
                                   ,[RESERVE2]
                                   ,[RESERVE3]
                                   ,[RESERVEMAX1]
                                   ,[RESERVEMAX2]
                                   ,[RESERVEINT1]
                                   ,[RESERVEINT2])
                             VALUES
                                   (@SCAN_TIME,
                                   @NAME,
                                   @TYPE,
                                   @SID,
                                   @Member,
                                   @MemberOf,
                                   @SCAN_ID,
                                   '',
                                   '',
                                   '',
                                   '',
                                   '',
                                  0,0)
							SET @USERGP_ID = @@IDENTITY
						END
					SELECT @USERGP_ID
				END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Lookup-only ID for a user or group within one scan; a miss yields NULL.
            strQuery =
              @"CREATE PROCEDURE [dbo].[sp_GetUserGroupSPIDByNameSP]
				( 
					@NAME 	NVARCHAR(255) = NULL, 
                    @SCAN_ID		INTEGER 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @USERGP_ID INTEGER 
					SELECT @USERGP_ID	= (SELECT TOP 1 USERGP_ID FROM dbo.tblUserGroupSP WHERE NAME = @NAME AND SCAN_ID = @SCAN_ID) 
					SELECT @USERGP_ID
				END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Get-or-create for a complete permission string within one scan; matching compares
            // the full nvarchar(max) text, and an existing row only gets its SCAN_DATETIME
            // refreshed.
            strQuery =
            @"CREATE PROCEDURE [dbo].[sp_GetTotalPermisionIdSP]
			            (
                        @strTotalPerm	[nvarchar] (max),
			            @Scan_ID	[INT], 							
 		                @scanDateTime   [datetime]				
			            ) 			
			            AS 				BEGIN 				
			            SET NOCOUNT ON 			
			            DECLARE @strTotalPermID INTEGER 			
			            SELECT @strTotalPermID 	= (SELECT TOP 1 strTotalPerm_ID FROM dbo.tblStrTotalPermSP WHERE StrTotalPerm = @strTotalPerm AND SCAN_ID = @Scan_ID) 			
			            if @strTotalPermID is NULL 			
			            BEGIN 					
			            INSERT INTO dbo.tblStrTotalPermSP
				            ( 					
			            [SCAN_ID], 					
			            [strTotalPerm], 					
			            [SCAN_DATETIME] 					
			            ) 					
			            VALUES ( 					
			            @Scan_ID, 					
			            @strTotalPerm, 					
			            @scanDateTime						
			            ) 					
			            SET @strTotalPermID = @@IDENTITY 			
			            END 			
			            ELSE				
			            BEGIN					
			            UPDATE dbo.tblStrTotalPermSP SET [SCAN_DATETIME] = @scanDateTime where strTotalPerm = @strTotalPerm AND SCAN_ID = @Scan_ID				
			            END				
			            SELECT @strTotalPermID 			
			            END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }


            // Rebuilds tblPathHierarchySP for one scan from tblContainerSP, reading RESERVEINT1 as
            // depth and RESERVEINT2 as the container's own path key; the opening delete lets it be
            // rerun without duplicating rows. Depth-1 containers go in first with Parent_Id = 1 -
            // 2 = -1 as the root marker. Each loop pass then adds containers one level deeper
            // whose PARENTPATH_ID matches an inserted row's Parent_table_Id, using that row's
            // PATH_ID as Parent_Id; with maximum depth 3 the loop handles depths 2 and 3, in
            // ascending order because each level joins against the one before.
            strQuery = @"CREATE procedure [dbo].[sp_CreateTreeRelationTableSP] 
				        (@scanId int) 
				        AS 
				        BEGIN 

				        delete from tblPathHierarchySP where SCAN_ID = @scanId

					        Declare @maxDepth int = (Select MAX(RESERVEINT1) from tblContainerSP where SCAN_ID = @scanId) 
					        INSERT INTO dbo.tblPathHierarchySP([Parent_Id], [Scan_Id], [Name], [TYPE] ,
					        [Parent_table_Id], [SPNAME_ID], [Directory_Depth], [SCAN_DATETIME]) 
					        (Select src.RESERVEINT1 - 2, src.SCAN_ID, src.NAME,src.TYPE, RESERVEINT2, src.[SPNAME_ID], 
					        src.RESERVEINT1, src.SCAN_TIME from[tblContainerSP] as src where src.RESERVEINT1 = 1 and SCAN_ID = @scanId) 

					        Declare @OldDepth int = 1 
					        while (@OldDepth < @maxDepth) 
					        Begin 
						        Set @OldDepth = @OldDepth + 1 
						        INSERT INTO dbo.tblPathHierarchySP([Parent_Id], [Scan_Id], [Name], [TYPE],[Parent_table_Id], [SPNAME_ID], [Directory_Depth], [SCAN_DATETIME]) 
						        (Select Dest.PATH_ID, src.SCAN_ID, src.NAME, src.TYPE, RESERVEINT2, src.[SPNAME_ID], src.RESERVEINT1, src.SCAN_TIME 
						        from[tblContainerSP] as src join tblPathHierarchySP as dest  on (src.PARENTPATH_ID = Dest.Parent_table_Id and src.SCAN_ID = dest.Scan_Id 
						        and src.SCAN_ID = @scanId and src.RESERVEINT1 = @OldDepth)) 
					        End 
				        END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Fills a freshly recreated tblTreeDataViewSP with the hierarchy rows needed for a
            // tree of the given site collections; the table is dropped each call, so only the
            // latest result remains. Caller text is pasted into dynamic SQL: @SPNameID inside IN
            // (...), @FileFilter and @DirFilter as extra WHERE conditions, @MatchCondition between
            // the item subquery and the container subquery, and @DBName in a USE statement, so
            // each must be a valid SQL fragment.
            strQuery = @"CREATE PROCEDURE[dbo].[sp_GenerateTreeViewSP] 
 		                (@SPNameID[nvarchar](max), 
 		                @DirFilter[nvarchar](max), 
 		                @FileFilter[nvarchar](max), 
 		                @DBName[nvarchar](100), 
 		                @MatchCondition[nvarchar](100)) 
 		                AS 
 		                BEGIN 
 		                SET NOCOUNT ON 
 		                IF  EXISTS(SELECT * FROM sys.tables WHERE name = N'tblTreeDataViewSP') 
 		                BEGIN 
 		                DROP TABLE tblTreeDataViewSP 
 		                END 
 		                CREATE TABLE[tblTreeDataViewSP] 
 		                (PATH_ID[BIGINT], 
 		                Parent_id[BIGINT], 
 		                Name	nvarchar(260), 
	                TYPE	int NULL,
 		                ParentTableId BIGINT, 
 		                SPNAME_ID[INT] not NULL, 
 		                DirectoryDepth[INT]) 

 		                Declare @sql nvarchar(max) 
 		                SET @sql = ('use [' + @DBName + '] 	 
 		                INsert into tblTreeDataViewSP(PATH_ID, Parent_Id, Name,TYPE, ParentTableId, SPNAME_ID, DirectoryDepth) 
 		                (Select PATH_ID, Parent_Id, Name, TYPE, Parent_table_id, SPNAME_ID, Directory_Depth from tblPathHierarchySP 
 		                where Parent_table_id in(Select PARENTPATH_ID from tblItemSP where 
 		                SPNAME_ID in('+@SPNameID+') ' + @FileFilter +  @MatchCondition +
 		                ' Select RESERVEINT2 from tblContainerSP where SPNAME_ID in (' + @SPNameID + ') ' + @DirFilter + ' ) 
 		                )')	 
 		                EXECUTE(@sql) 
 		                Declare @Max_Count INTEGER 
 		                Select @Max_Count = (Select MAX(DirectoryDepth) from tblTreeDataViewSP) 
 		                DECLARE @Iterator INT 
 		                SET @Iterator = @Max_Count 
 		                Declare @ParentIterator nvarchar(10) 
 		                Declare @ChildIterator nvarchar(10) 
 		                WHILE(@Iterator > 1) 
 		                BEGIN 
 		                SET @ParentIterator = @Iterator 
 		                SET @ChildIterator = @Iterator - 1 
 		                if (left(@DirFilter, 20) = ('AND ([NAME] NOT LIKE')) 
 		                BEGIN 
 			                SET @sql = ('use [' + @DBName + '] 	 
 			                INsert into tblTreeDataViewSP(PATH_ID, Parent_Id, Name, TYPE, ParentTableId, SPNAME_ID, DirectoryDepth) 
 			                (Select PATH_ID, Parent_Id, Name,TYPE, Parent_table_id, SPNAME_ID, Directory_Depth from tblPathHierarchySP 
 			                where Directory_Depth = ' + @ChildIterator + ' and PATH_ID in 
 			                (Select Parent_Id from tblTreeDataViewSP where DirectoryDepth = '+ @ParentIterator +')	' + 	@DirFilter + ')') 
 		                END 
 		                ELSE 
 		                BEGIN 
 			                SET @sql = ('use [' + @DBName + '] 	 
 			                INsert into tblTreeDataViewSP(PATH_ID, Parent_Id, Name,TYPE, ParentTableId, SPNAME_ID, DirectoryDepth) 
 			                (Select PATH_ID, Parent_Id, Name,TYPE, Parent_table_id, SPNAME_ID, Directory_Depth from tblPathHierarchySP 
 			                where Directory_Depth = ' + @ChildIterator + ' and PATH_ID in 
 			                (Select Parent_Id from tblTreeDataViewSP where DirectoryDepth = ' + @ParentIterator +'))') 
 				                END 
 				                EXECUTE(@sql) 
 				                Set @Iterator = @Iterator - 1 
 				                END 
 				                END";

            try
            {
                // After its first insert the procedure walks up from the deepest DirectoryDepth:
                // with depth 4 it adds the depth-3, then depth-2, then depth-1 parents of rows
                // already present, so every selected node's ancestors end up in the view.
                // @DirFilter is applied to those ancestors only when it begins with AND ([NAME]
                // NOT LIKE.
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }


            // Removes one scan's rows from every per-scan table, then drops group-map, user and DC
            // rows whose DC_ID no longer appears in tblScanSP. The scan row is deleted before that
            // cleanup so the removed scan's DC_ID stops counting as in use, while a DC still
            // referenced by another scan keeps its rows.
            strQuery = @"CREATE PROCEDURE[dbo].[sp_DeleteDatasetSP](@SCAN_NAME nvarchar(560))
                        AS
                        BEGIN
                             DECLARE @SCAN_ID INT
                             Select @SCAN_ID = (Select SCAN_ID from tblScanSP where SCAN_NAME = 
                        @SCAN_NAME)
                             delete from tblItemSP where SCAN_ID = @SCAN_ID
                             delete from tblContainerSP where  SCAN_ID = @SCAN_ID
                             delete from tblRoleDefinitionsSP where SCAN_ID = @SCAN_ID
                             delete from tblSiteCollectionSP where SCAN_ID = @SCAN_ID
                             delete from tblParentPathSP where  SCAN_ID = @SCAN_ID
                             delete from tblPathHierarchySP where SCAN_ID = @SCAN_ID
                             delete from tblScanSP where  SCAN_ID = @SCAN_ID
                             delete from tblUserGroupSP where SCAN_ID = @SCAN_ID
                             delete from tblStrTotalPermSP where SCAN_ID = @SCAN_ID
                             delete from tblGroupMapSP where DC_ID not in (Select DISTINCT DC_ID 
                        from tblScanSP)
                             delete from tblUserMainSP where DC_ID not in (Select DISTINCT DC_ID 
                        from tblScanSP)
                             delete from tblDCInfoSP where DC_ID not in (Select DISTINCT DC_ID 
                        from tblScanSP)
                        END";

            try
            {
                this.ExecuteQuery(strQuery);
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }

            // Clears the errors left by procedures that already existed, so the constructor's
            // caller does not read them as a failed setup.
            m_strErrMsg = "";
        }


        /// <summary>
        /// Creates each table only when sys.tables has no table of that name, so existing tables
        /// keep their data and are not altered. All statements share one try block: the first
        /// failure stops the remaining tables and leaves its message in m_strErrMsg. These commands
        /// run directly on the connection with SqlCommand's default timeout, outside ExecuteQuery
        /// and its lock.
        /// </summary>
        internal void CreateTable()
        {
            string objSqlQuery = "";
            try
            {
                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblDCInfoSP') BEGIN CREATE TABLE tblDCInfoSP(";
                objSqlQuery += "[DC_ID][int] IDENTITY(1,1) PRIMARY KEY,";
                objSqlQuery += "[DomainName][nchar](260) NOT NULL,";
                objSqlQuery += "[DC_IP_or_NAME][nchar](50) NOT NULL";
                objSqlQuery += ") END";

                SqlCommand sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblGroupMapSP') BEGIN CREATE TABLE tblGroupMapSP(";
                objSqlQuery += "[DC_ID][int] ,";
                objSqlQuery += "[SCAN_TIME][datetime] NOT NULL,";
                objSqlQuery += "[SamAccountName][nvarchar](400) NULL,";
                objSqlQuery += "[DistinguishedName][nvarchar](max) NULL,";
                objSqlQuery += "[ObjectSIDSrc][nvarchar](400) NULL,";
                objSqlQuery += "[ObjectSidTarget][nvarchar](400) NULL,";
                objSqlQuery += "[DirectIndirectGroupMembers][nvarchar](max) NULL,";
                objSqlQuery += "[DirectIndirectGroupMembersSid][nvarchar](max) NULL,";
                objSqlQuery += "[DirectIndirectGroupMembersDistingudhName]	[nvarchar](max) NULL,";
                objSqlQuery += "[RESERVE1][nvarchar](1024) NULL,";
                objSqlQuery += "[RESERVE2][nvarchar](1024) NULL,";
                objSqlQuery += "[RESERVE3][nvarchar](1024) NULL,";
                objSqlQuery += "[RESERVEMAX1][nvarchar](max) NULL,";
                objSqlQuery += "[RESERVEMAX2][nvarchar](max) NULL,";
                objSqlQuery += "[RESERVEINT1][int] NULL,";
                objSqlQuery += "[RESERVEINT2][int] NULL";
                objSqlQuery += ") END";


                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblUserGroupSP') BEGIN CREATE TABLE tblUserGroupSP(";
                objSqlQuery += "[USERGP_ID][INT] IDENTITY(1,1) PRIMARY KEY,";
                objSqlQuery += "[SCAN_TIME][datetime] NULL,";
                objSqlQuery += "[Name][nvarchar](400) NULL,";
                objSqlQuery += "[TYPE][INT],";
                objSqlQuery += "[SID][nvarchar](400) NULL,";
                objSqlQuery += "[Member][nvarchar](max) NULL,";
                objSqlQuery += "[MemberOf][nvarchar](max) NULL,";
                objSqlQuery += "[SCAN_ID][int],";
                objSqlQuery += "[RESERVE1][nvarchar](1024) NULL,";
                objSqlQuery += "[RESERVE2][nvarchar](1024) NULL,";
                objSqlQuery += "[RESERVE3][nvarchar](1024) NULL,";
                objSqlQuery += "[RESERVEMAX1][nvarchar](max) NULL,";
                objSqlQuery += "[RESERVEMAX2][nvarchar](max) NULL,";
                objSqlQuery += "[RESERVEINT1][int] NULL,";
                objSqlQuery += "[RESERVEINT2][int] NULL";
                objSqlQuery += ") END";

                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();
                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblScanSP') BEGIN CREATE TABLE tblScanSP (";
                objSqlQuery += "[SCAN_ID][int] IDENTITY(1,1) PRIMARY KEY,";
                objSqlQuery += "[SCAN_NAME][nvarchar] (560) NULL,";
                objSqlQuery += "[SCAN_TIME][datetime] NOT NULL,";
                objSqlQuery += "[SPSERVERS][nvarchar] (max) NULL, ";
                objSqlQuery += "[DC_ID][int] NOT NULL ,";
                objSqlQuery += "[WEBAPPNAME][nvarchar] (max) NULL";
                objSqlQuery += ") END";

                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblUserMainSP') BEGIN CREATE TABLE tblUserMainSP (";
                objSqlQuery += "[SCAN_TIME][datetime] NOT NULL,";
                objSqlQuery += "[SamAccountName][nvarchar] (400) NULL,";
                objSqlQuery += "[DC_ID][int] NULL,";
                objSqlQuery += "[DistinguishedName][nvarchar] (max) NULL,";
                objSqlQuery += "[ObjectSID][nvarchar] (400) NULL,";
                objSqlQuery += "[ObjectClass][nvarchar] (400) NULL,";
                objSqlQuery += "[Member][nvarchar] (max) NULL,";
                objSqlQuery += "[MemberOF][nvarchar] (max) NULL,";
                objSqlQuery += "[MemberSID][nvarchar] (max) NULL,";
                objSqlQuery += "[MemberOFSID][nvarchar] (max) NULL,";
                objSqlQuery += "[AssociatedGroup][nvarchar] (max) NULL,";
                objSqlQuery += "[RESERVE1][nvarchar] (1024) NULL,";
                objSqlQuery += "[RESERVE2][nvarchar] (1024) NULL,";
                objSqlQuery += "[RESERVE3][nvarchar] (1024) NULL,";
                objSqlQuery += "[RESERVEMAX1][nvarchar] (max) NULL,";
                objSqlQuery += "[RESERVEMAX2][nvarchar] (max) NULL,";
                objSqlQuery += "[RESERVEINT1][int]	NULL,";
                objSqlQuery += "[RESERVEINT2][int]	NULL";
                objSqlQuery += ") END";

                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblSiteCollectionSP') BEGIN CREATE TABLE tblSiteCollectionSP (";
                objSqlQuery += "[SPNAME_ID][int] IDENTITY (1, 1)  PRIMARY KEY,";
                objSqlQuery += "[SCAN_ID][int],";
                objSqlQuery += "[SPNAME][nvarchar] (255)	NULL,";
                objSqlQuery += "[TYPE][int]";
                objSqlQuery += ") END";

                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblParentPathSP') BEGIN CREATE TABLE tblParentPathSP (";
                objSqlQuery += "[PATH_ID][bigint] ,";
                objSqlQuery += "[SCAN_ID][int] ,";
                objSqlQuery += "[CHECKSUM][int],";
                objSqlQuery += "[SIZE][int],";
                objSqlQuery += "[PATH][nvarchar] (4000)NULL,";
                objSqlQuery += "[SCAN_DATETIME][datetime] ";
                objSqlQuery += ") END";
                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                // tblContainerSP and tblItemSP share a 21-column layout apart from ordinal 13,
                // which SQLBulkInsertion depends on; RESERVEINT1 and RESERVEINT2 are read by
                // sp_CreateTreeRelationTableSP as depth and path key.
                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblContainerSP') BEGIN CREATE TABLE tblContainerSP (";
                objSqlQuery += "[CONTAINER_ID][int] IDENTITY(1,1) PRIMARY KEY,";
                objSqlQuery += "[PARENT_ID][int] NULL,";
                objSqlQuery += "[SCAN_TIME][datetime] NOT NULL,";
                objSqlQuery += "[SPNAME_ID][int] NULL,";
                objSqlQuery += "[PARENTPATH_ID][BIGINT] NULL,";
                objSqlQuery += "[NAME][nvarchar] (600)	NULL,";
                objSqlQuery += "[SCAN_ID][int] NULL,";
                objSqlQuery += "[LASTACCESSTIME][datetime] NULL,";
                objSqlQuery += "[EVERYONE][smallint] NULL,";
                objSqlQuery += "[Inherited][smallint] NULL,";
                objSqlQuery += "[OWNER_ID][int] NULL,";
                objSqlQuery += "[PERMISSION][INT],";
                objSqlQuery += "[INHERITEDFROM][int] NULL,";
                objSqlQuery += "[TYPE][int] NULL,";
                objSqlQuery += "[RESERVE1][nvarchar] (1024)NULL,";
                objSqlQuery += "[RESERVE2][nvarchar] (1024)NULL,";
                objSqlQuery += "[RESERVE3][nvarchar] (1024)NULL,";
                objSqlQuery += "[RESERVEMAX1][nvarchar] (max)NULL,";
                objSqlQuery += "[RESERVEMAX2][nvarchar] (max)NULL,";
                objSqlQuery += "[RESERVEINT1][int] NULL,";
                objSqlQuery += "[RESERVEINT2][BIGINT] NULL";
                objSqlQuery += ") END";

                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblItemSP') BEGIN CREATE TABLE tblItemSP (";
                objSqlQuery += "[SPITEM_ID][int] IDENTITY (1, 1)  PRIMARY KEY,";
                objSqlQuery += "[PARENT_ID][int] NULL,";
                objSqlQuery += "[SCAN_TIME][datetime],";
                objSqlQuery += "[SPNAME_ID][int] NULL,";
                objSqlQuery += "[PARENTPATH_ID][BIGINT] NULL,";
                objSqlQuery += "[NAME][nvarchar] (600)	NULL,";
                objSqlQuery += "[SCAN_ID][int] NULL,";
                objSqlQuery += "[LASTACCESSTIME][datetime] NULL,";
                objSqlQuery += "[EVERYONE][smallint] NULL,";
                objSqlQuery += "[Inherited][smallint] NULL,";
                objSqlQuery += "[OWNER_ID][int] NULL,";
                objSqlQuery += "[PERMISSION][INT] ,";
                objSqlQuery += "[INHERITEDFROM][int] NULL,";
                objSqlQuery += "[OBJECTSIZE][bigint] NULL,";
                objSqlQuery += "[RESERVE1][nvarchar] (1024) NULL,";
                objSqlQuery += "[RESERVE2][nvarchar] (1024) NULL,";
                objSqlQuery += "[RESERVE3][nvarchar] (1024) NULL,";
                objSqlQuery += "[RESERVEMAX1][nvarchar] (max) NULL,";
                objSqlQuery += "[RESERVEMAX2][nvarchar] (max) NULL,";
                objSqlQuery += "[RESERVEINT1][int] NULL,";
                objSqlQuery += "[RESERVEINT2][BIGINT] NULL";
                objSqlQuery += ") END";

                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                // PATH_ID here becomes the Parent_Id of child rows in
                // sp_CreateTreeRelationTableSP, and Parent_table_Id carries the container's
                // RESERVEINT2 so deeper containers can join to it.
                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblPathHierarchySP') BEGIN CREATE TABLE tblPathHierarchySP(";

                objSqlQuery += "[PATH_ID][INT] IDENTITY(1,1) PRIMARY KEY,";
                objSqlQuery += "[Parent_Id][BIGINT] NOT NULL,";
                objSqlQuery += "[Scan_Id][int] NOT NULL,";
                objSqlQuery += "[Name][nvarchar](260) NULL,";
                objSqlQuery += "[TYPE][int] NOT NULL,";
                objSqlQuery += "[Parent_table_Id][BIGINT] NOT NULL,";
                objSqlQuery += "[SPNAME_ID][int] NOT NULL,";
                objSqlQuery += "[Directory_Depth][int] NULL,";
                objSqlQuery += "[SCAN_DATETIME][datetime] NULL";
                objSqlQuery += ") END";
                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblRoleDefinitionsSP') BEGIN CREATE TABLE tblRoleDefinitionsSP (";
                objSqlQuery += "[PERM_ID] [int] IDENTITY (1, 1) PRIMARY KEY ,";
                objSqlQuery += "[ID] bigint,";
                objSqlQuery += "[NAME] [nvarchar] (1024) NULL,";
                objSqlQuery += "[BASEPERMISSIONS] [nvarchar] (max)	NULL,";
                objSqlQuery += "[TYPE] [nvarchar] (1024)	NULL,";
                objSqlQuery += "[SCAN_ID][int],";
                objSqlQuery += "[RESERVE1] [int],";
                objSqlQuery += "[RESERVE2] [int]";
                objSqlQuery += ") END";

                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();

                // This table declares no primary key, but its identity column is still what
                // sp_GetTotalPermisionIdSP returns as the ID.
                objSqlQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblStrTotalPermSP') BEGIN CREATE TABLE tblStrTotalPermSP (";
                objSqlQuery += "[StrTotalPerm_ID] [int] IDENTITY(1,1) NOT NULL,";
                objSqlQuery += "[SCAN_ID] [int] NULL,";
                objSqlQuery += "[StrTotalPerm] [nvarchar](max) NULL,";
                objSqlQuery += "[SCAN_DATETIME] [datetime] NULL";
                objSqlQuery += ") END";

                sqlCmd = new SqlCommand(objSqlQuery, m_SecuritySqlConnection);
                sqlCmd.ExecuteNonQuery();
            }
            catch (Exception err)
            {
                m_strErrMsg = err.Message;
            }
        }

        #region Exch

        /// <summary>
        /// Runs a query that yields one value, such as an EXECUTE of one of the get-or-create
        /// procedures, and stores it in iID. When no row comes back iID keeps its incoming value
        /// and the call still returns true; any exception sets iID to -1, logs the message and
        /// returns false.
        /// </summary>
        public bool ExecuteAndRetrieveId(ref int iID, string strQuery, params SqlParameter[] arrParams)
        {
            m_strErrMsg = "";
            try
            {
                SqlCommand objSqlCommand = new SqlCommand(strQuery, m_SecuritySqlConnection);
                objSqlCommand.Parameters.AddRange(arrParams);
                object iIdentity = objSqlCommand.ExecuteScalar();
                // ExecuteScalar gives null only when there is no row; a SQL NULL arrives as
                // DBNull, passes this check and makes Convert.ToInt32 throw, which lands in the
                // catch below.
                if (iIdentity != null)
                {
                    iID = Convert.ToInt32(iIdentity);
                }

            }
            catch (Exception exception)
            {
                iID = -1;
                m_strErrMsg = exception.Message;
                WriteErrorLog(m_strErrMsg);
                return false;

            }

            return true;
        }

        /// <summary>
        /// Runs GetScanIDByNameExch with three N'...' literals whose single quotes are doubled by
        /// EscapeSqlLiteral. Because ExecuteAndRetrieveId catches its own errors, the result is -1
        /// on failure, 0 when no value comes back, and the scan ID otherwise.
        /// </summary>
        internal int GetScanIdExch(string strScanName, string strDateTimePermission, string strExchangeServer, CSqlDataBase objDatabase)
        {
            int iScanID = 0;
            try
            {
                string strQuery = "EXECUTE [dbo].[GetScanIDByNameExch] N'" + EscapeSqlLiteral(strScanName) + " ', N'" + EscapeSqlLiteral(strDateTimePermission) + " ', N'" + EscapeSqlLiteral(strExchangeServer) + " '";
                ExecuteAndRetrieveId(ref iScanID, strQuery);

            }
            catch (Exception exception)
            {
                m_strErrMsg = exception.Message;
            }
            return iScanID;
        }

        #endregion

        #endregion

        #region Database Function / SQL

        /// <summary>
        /// Creates the database when sysdatabases has no entry of that name, switches the shared
        /// connection into it and turns AUTO_CLOSE off so the server keeps it open after the last
        /// connection ends. The create step goes through ExecuteQuery, which never throws, so
        /// success hinges on ChangeDatabase: it throws when the database does not exist, and the
        /// method then returns false.
        /// </summary>
        internal bool CreateDatabase(string strDatabaseName)
        {
            m_strErrMsg = "";
            try
            {
                m_strDatabaseName = strDatabaseName;
                // The name is escaped three ways to match its three uses: a single-quoted literal
                // with ' doubled, a double-quoted identifier with " doubled, and a bracketed
                // identifier with ] doubled, so a]b becomes [a]]b].
                string strQuery = "if not exists (select name from sysdatabases where name = '" + EscapeSqlLiteral(strDatabaseName) + "')";
                strQuery = strQuery + "BEGIN Create Database \"" + (strDatabaseName ?? "").Replace("\"", "\"\"") + "\" COLLATE SQL_Latin1_General_CP1_CI_AS END";
                ExecuteQuery(strQuery);
                // From here on, unqualified table and procedure names in CreateTable,
                // CreateProcedure and later queries resolve inside this database.
                m_SecuritySqlConnection.ChangeDatabase(strDatabaseName);
                strQuery = "ALTER DATABASE ";
                strQuery += "[" + (strDatabaseName ?? "").Replace("]", "]]") + "]";
                strQuery += " SET AUTO_CLOSE OFF";
                ExecuteQuery(strQuery);
            }
            catch (Exception exception)
            {
                if (exception.Message.Contains("provider: Named Pipes Provider, error: 40") || exception.Message.Contains("provider: TCP Provider, error: 0"))
                {
                    m_strErrMsg = "Unable to access SQL server.";
                }
                else
                {
                    m_strErrMsg = exception.Message;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes rows of one scan whose SCAN_TIME differs from strScanTime, which are rows left
        /// by earlier runs of the same scan, first from tblItemSP and then from tblContainerSP.
        /// Both values are inlined as quoted literals that SQL Server converts to the int and
        /// datetime columns, so strScanTime must be a date format the server can parse.
        /// </summary>
        internal void CleanOldRecords(string strScanID, string strScanTime)
        {
            string strQuery = "delete from tblItemSP where SCAN_ID = N'" + EscapeSqlLiteral(strScanID) + "' and SCAN_TIME <> '" + EscapeSqlLiteral(strScanTime) + "'";

            this.ExecuteQuery(strQuery);

            strQuery = "delete from tblContainerSP where  SCAN_ID = N'" + EscapeSqlLiteral(strScanID) + "' and SCAN_TIME <> '" + EscapeSqlLiteral(strScanTime) + "'";

            this.ExecuteQuery(strQuery);

            strQuery = "delete from tblUserGroupSP where SCAN_ID = N'" + EscapeSqlLiteral(strScanID) + "' and SCAN_TIME <> '" + EscapeSqlLiteral(strScanTime) + "'";
        }

        /// <summary>
        /// Doubles single quotes for use inside a '...' literal, so O'Neil becomes O''Neil, and
        /// turns null into an empty string. It does nothing for identifiers or for text placed
        /// outside quotes.
        /// </summary>
        private static string EscapeSqlLiteral(string strValue)
        {
            if (strValue == null)
            {
                return "";
            }
            return strValue.Replace("'", "''");
        }
        #endregion


        /// <summary>
        /// Returns the file length in megabytes computed in float arithmetic, so 15,728,640 bytes /
        /// 1024 / 1024 gives 15.0; a missing file or any other error returns 0.
        /// </summary>
        public static double GetFileSizeInMB(string str_FilePath)
        {
            double dFileSizeMB = 0;

            try
            {
                FileInfo objFileInfo = new FileInfo(str_FilePath);
                dFileSizeMB = objFileInfo.Length / 1024f / 1024f;
            }
            catch (Exception )
            {
            }

            return dFileSizeMB;
        }

        /// <summary>
        /// Appends one line made of the local time, three spaces and the text to a fixed log file.
        /// Every exception, for example from a missing folder, is swallowed, so logging cannot make
        /// the calling method fail.
        /// </summary>
        public static void WriteErrorLog(string errLog)
        {
            try
            {
                #region sppermdbg
                string Path = @"C:\sppermdbg\ErrLog.txt";
                // Checked before each write: once the file passes 10 MB it is deleted and started
                // again, dropping all earlier entries.
                if (System.IO.File.Exists(Path) && GetFileSizeInMB(Path) > 10)
                {
                    System.IO.File.Delete(Path);
                }

                if (!System.IO.File.Exists(Path))
                {
                    // Create returns an open stream, which is disposed at once so the handle is
                    // released before the StreamWriter opens the same file.
                    System.IO.File.Create(Path).Dispose();
                }

                TextWriter txtWriter = new StreamWriter(Path, true);
                txtWriter.WriteLine(DateTime.Now.ToString() + "   " + errLog);
                txtWriter.Close();

                #endregion
            }
            catch (Exception )
            {
            }
        }
    }
}
