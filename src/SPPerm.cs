/*
 * Scans SharePoint site collections for permissions and writes the results to a SQL Server
 * database through CSqlDataBase, with a local SQLite file as the fallback when a write fails.
 * InitSetting must run first: it stores the server name, credentials and scan time and creates
 * ObjSqlDB. StartScan then opens the SQLite file and takes one of two branches. The online branch
 * hands each site collection to SPPermO through the shared Globals fields. The on-premises branch
 * prepares remoting, loads users, groups and role definitions, defines the GetUserAccess
 * PowerShell function, and drains strObjectList through ProcessObject. ProcessObject queues child
 * webs, lists and folders and sends each permission row to ProcessSecurity, which resolves names
 * through cached dictionaries and batches rows in DataTables that are flushed every 10000 rows.
 */
using System;
using System.Linq;
using System.Security;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Data;
using System.IO;
using System.Text;
using System.Data.SQLite;

namespace SharePointPerm
{
    /// <summary>
    /// Holds all scan state for one scan, so an instance is meant to be set up by InitSetting and
    /// then driven by a single StartScan call. The id caches and queues below are never reset
    /// between calls.
    /// </summary>
    public class SPPerm
    {
        #region Members
        /// <summary>
        /// Server name passed with every remote script; on-premises scans also add it to the local
        /// WinRM trusted hosts.
        /// </summary>
        private string strSPName { get; set; }
        private string strSPUsername { get; set; }
        /// <summary>
        /// Kept as given to InitSetting and passed unchanged to remote scripts and SPCredentials;
        /// only the SQL password goes through DecyptString.
        /// </summary>
        private string strSPPassword { get; set; }
        /// <summary>
        /// Decimal text of the scan id, set by StartScan and concatenated unquoted into stored
        /// procedure calls and delete statements.
        /// </summary>
        private string strScanID { get; set; }
        /// <summary>
        /// m_currDateTime formatted as yyyy-MM-ddTHH:mm:ss by StartScan; it is sent as the scan
        /// time in user, group and permission lookups.
        /// </summary>
        private string strScanTime { get; set; }
        /// <summary>
        /// Created by InitSetting; every method that runs a query dereferences it, so calling them
        /// before InitSetting throws NullReferenceException.
        /// </summary>
        private CSqlDataBase ObjSqlDB;
        /// <summary>
        /// Set to true whenever any row is diverted to SQLite, so the caller can tell that the
        /// local file holds data not yet in SQL Server.
        /// </summary>
        public bool m_bPreserveLocalDb { get; private set; }
        /// <summary>
        /// User and group name to database id cache, shared by ProccessAllUserGroup and GeUserID;
        /// the first id stored for a name is kept and later duplicates are skipped.
        /// </summary>
        private Dictionary<string, int> UserList = new Dictionary<string, int>();
        /// <summary>
        /// Role definition name to id cache, filled by ProccessAllRoleDefinition and GetRoleDefID.
        /// </summary>
        private Dictionary<string, int> RoleDefList = new Dictionary<string, int>();
        /// <summary>
        /// Cache keyed by the id-encoded permission string built by ParsePermWithID, so identical
        /// permission sets resolve to one stored id with one query.
        /// </summary>
        private Dictionary<string, int> PermIDList = new Dictionary<string, int>();
        /// <summary>
        /// Work queue of objects still to scan. StartScan seeds it with one entry per site
        /// collection, ProcessObject appends children at the end, and StartScan takes from the
        /// front, so the walk is breadth-first.
        /// </summary>
        private List<SPSecurableObject> strObjectList = new List<SPSecurableObject>();
        /// <summary>
        /// Site collection id to URL, used only to fill the site collection column of All_Records
        /// fallback rows.
        /// </summary>
        private Dictionary<int, string> SiteColList = new Dictionary<int, string>();
        /// <summary>
        /// Pending parent path rows of six values each, appended by UpdateDataTable and flushed at
        /// 10000 rows or at the end of the scan.
        /// </summary>
        public DataTable objParentPathTable = new DataTable();
        /// <summary>
        /// Pending 21-value rows for everything that is not a file (sites, webs, lists, libraries,
        /// folders), filled by PrepareBulkInsertion.
        /// </summary>
        public DataTable m_objFolderTable = new DataTable();
        /// <summary>
        /// Pending 21-value rows for files, sent together with the folder table in each bulk
        /// insertion.
        /// </summary>
        public DataTable m_objFileTable = new DataTable();
        /// <summary>
        /// Scan time built from the ticks given to InitSetting; it is written into every row so all
        /// rows of one scan share one timestamp.
        /// </summary>
        DateTime m_currDateTime;
        int m_iSpServerID;
        /// <summary>
        /// StartScan iterates this list for both branches; this class never adds to it, so an empty
        /// list scans nothing.
        /// </summary>
        public List<string> m_strSiteCollList = new List<string>();
        private SQLiteHelper m_objSqlitedb = new SQLiteHelper();
        /// <summary>
        /// Chooses the SPPermO path (true) or the remote PowerShell path (false) in StartScan.
        /// </summary>
        private bool m_bIsOnline;
        /// <summary>
        /// Static, so every instance sends scripts through the same engine. Scan scripts call
        /// GetUserAccess, which is defined by an earlier script that StartScan runs through this
        /// same engine.
        /// </summary>
        private static PowerShellEngine psEngine = new PowerShellEngine();
        #endregion

        /// <summary>
        /// Native checksum routine. UpdateDataTable passes a pointer to a UTF-16 copy of a URL and
        /// that URL's character count as the second argument.
        /// </summary>
        [DllImport("CheckSum.dll", EntryPoint = "CalculateChecksum")]
        public static extern uint CalculateChecksum(IntPtr strFileName, int nClassificationType);

        #region public_methods
        /// <summary>
        /// Reverses the input, reads it two hex digits at a time, XORs each value with 9000, keeps
        /// the low byte and maps it through Encoding.Default to a UTF-16 character. For example,
        /// "96" reversed is "69", 0x69 XOR 9000 is 0x2341, and the low byte 0x41 gives 'A'. Any
        /// exception, such as non-hex text or an odd length, returns the input unchanged.
        /// </summary>
        public static string DecyptString(string inputString)
        {
            string strResult, strEncryptedBackward, hex, strFoward;
            long decrypthex;
            int ichar;
            byte[] byUTF8;
            byte[] byUnicode;
            try
            {
                strResult = "";
                strEncryptedBackward = "";
                // Reversing first undoes the reversal that EncryptString applies to its whole
                // output.
                foreach (char x in inputString.Reverse())
                {
                    strEncryptedBackward = strEncryptedBackward + x;
                }
                while (strEncryptedBackward.Length > 0)
                {
                    // With an odd number of characters, the final Substring(0, 2) throws and the
                    // catch returns the original input.
                    hex = strEncryptedBackward.Substring(0, 2);
                    strEncryptedBackward = strEncryptedBackward.Substring(2);
                    decrypthex = Convert.ToInt64(hex, 16);
                    ichar = Convert.ToInt32(decrypthex);
                    ichar ^= 9000;
                    // The byte cast keeps only the low 8 bits, which drops the high bits restored
                    // by the XOR.
                    byUTF8 = new byte[] { (byte)ichar };
                    byUnicode = Encoding.Convert(Encoding.Default, Encoding.Unicode, byUTF8);

                    // Only the first UTF-16 byte is used; Encoding.Unicode is little-endian, so
                    // for code points below 256 that byte is the whole value.
                    strResult = strResult + Convert.ToChar(byUnicode[0]);
                }
                return strResult;
            }
            catch
            {
                // A string that is not in the encoded form falls back to itself, so a plain
                // password still reaches CSqlDataBase.
                return inputString;
            }
        }
        /// <summary>
        /// XORs each character code with 9000, writes the result in hex, strips leading '2' and '3'
        /// digits, joins the pieces and reverses the whole string. For 'A', 65 XOR 9000 is 0x2369,
        /// the digits "2369" are trimmed to "69", and the reversed output is "96", which
        /// DecyptString turns back into 'A'.
        /// </summary>
        public static string EncryptString(string plainString)
        {
            string strFoward = "";
            string strEncrypted = "";
            foreach (char c in plainString)
            {
                long hexchar = Convert.ToInt64(c);
                hexchar ^= 9000;
                char encrypted = (char)hexchar;

                int iChar = Convert.ToInt32(encrypted);

                // TrimStart removes every leading '2' or '3' character, not the prefix "23" as a
                // unit, so the number of digits left depends on the low byte.
                string hex = iChar.ToString("X").TrimStart("23".ToCharArray());
                strEncrypted = strEncrypted + hex;
            }
            foreach (char x in strEncrypted.Reverse())
            {
                strFoward = strFoward + x;
            }
            byte[] byUnicode = Encoding.Unicode.GetBytes(strFoward);
            byte[] byUTF8 = Encoding.Convert(Encoding.Default, Encoding.Unicode, byUnicode);
            string strPersister = strFoward;

            return strPersister;
        }
        public static void UserConn()
        {
            //Create a PowerShell runspace
            using (PowerShell powershell = PowerShell.Create())
            {
                //Add a command
                powershell.AddScript("param($param1) $d = get-date; $s = 'test string value'; $d; $s; $param1; get-service");
                powershell.AddParameter("param1", "parameter 1 value!");
            }
        }
        public void ProcessObjectSec(SPSecurableObject Object)
        {
            switch (Object.ObjectType)
            {
                case SPSecurableObjectTypes.Web:
                    break;
                case SPSecurableObjectTypes.List:
                    break;
                case SPSecurableObjectTypes.Library:
                    break;
                case SPSecurableObjectTypes.Folder:
                    break;
                case SPSecurableObjectTypes.Item:
                    break;
                case SPSecurableObjectTypes.Document:
                    break;
            }
        }
        /// <summary>
        /// Runs Get-SPSite for one URL on the server. Because a PowerShell assignment writes
        /// nothing to the output, results is normally empty, so success depends on
        /// psEngine.bHadErrors. On failure strErr receives the engine's message and false is
        /// returned.
        /// </summary>
        public bool ISAccessSP(string strSite, ref string strErr)
        {
            bool bRet = true;
            string strScript = "$site = Get-SPSite $args[0]";
            Collection<PSObject> results = psEngine.ExecuteScriptRemote(strScript, new object[] { strSite }, strSPName, strSPUsername, strSPPassword);
            if (results.Count <= 0 && psEngine.bHadErrors)
            {
                strErr = psEngine.strErrMsg;
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// Lists the role definitions of the site collection's root web, one tab-separated line per
        /// definition with id, name, base permissions and type. Each line is registered through
        /// sp_GetRoleDefIDSP and, on the first sighting of its name, cached and copied to the
        /// SQLite table tblRoleDefinitionSP. Returns false only when the script gave no output and
        /// the engine reported errors; the loop then has nothing to process.
        /// </summary>
        public bool ProccessAllRoleDefinition(SPSecurableObject Object, ref string strErr)
        {
            bool bRet = true;
            string strScript = "";

            // The backtick-t sequences in the script are PowerShell tab escapes, which produce the
            // tabs that the C# Split below relies on.
            strScript = "$site = Get-SPSite $args[0]";
            strScript = strScript + "\r\nforeach($Web in $site.AllWebs)";
            strScript = strScript + "\r\n{";
            strScript = strScript + "\r\nif($Web.IsRootWeb)";
            strScript = strScript + "\r\n{";
            strScript = strScript + "\r\nforeach($rd in $Web.RoleDefinitions)";
            strScript = strScript + "\r\n{";
            strScript = strScript + "\r\n\"$($rd.Id)`t$($rd.Name)`t$($rd.BasePermissions)`t$($rd.Type)\"";
            strScript = strScript + "\r\n}";
            strScript = strScript + "\r\n}";
            strScript = strScript + "\r\n}";

           Collection<PSObject> results = psEngine.ExecuteScriptRemote(strScript, new object[] { Object.ObjectUrl }, strSPName, strSPUsername, strSPPassword);
            if (results.Count <= 0 && psEngine.bHadErrors)
            {
                strErr = psEngine.strErrMsg;
                bRet = false;
            }
            foreach (PSObject result in results)
            {
                string line = result.ToString();
                // Each line is expected to have at least four tab-separated fields; a shorter line
                // makes data[3] throw, and nothing in this method catches it.
                string[] data = line.Split(new char[] { '\t' });
                
                data[0] = data[0].Trim();
                data[1] = data[1].Trim();
                data[2] = data[2].Trim();
                data[3] = data[3].Trim();
                string strQuery = "EXECUTE [dbo].[sp_GetRoleDefIDSP] '";
                strQuery = strQuery + data[0] + "', N'";
                strQuery = strQuery + UpdateStringBeforeInsertion(data[1]) + "', N'";
                strQuery = strQuery + UpdateStringBeforeInsertion(data[2]) + "', N'";
                strQuery = strQuery + UpdateStringBeforeInsertion(data[3]) + "',";
                // The scan id is appended as a bare number, so the stored procedure receives id,
                // name, permissions, type and scan id in that order.
                strQuery = strQuery + strScanID;
                int id = -1;
                ObjSqlDB.ExecuteAndRetrieveId(ref id, strQuery);
                // The stored procedure runs for every line, but the cache and the SQLite copy only
                // take the first id seen for a name. The same definition name in a later site
                // collection keeps the earlier id.
                if (!RoleDefList.ContainsKey(data[1]))
                {
                    RoleDefList.Add(data[1], id);
                    // SQLite record: id, quoted id text, name, permissions and type, then scan id
                    // and two trailing zeros.
                    string strRecord = id.ToString() + ",'" + data[0] + "','" + UpdateStringBeforeInsertion(data[1]) + "','" + UpdateStringBeforeInsertion(data[2]) + "','" + UpdateStringBeforeInsertion(data[3]) + "'," + strScanID + ",0,0";
                    m_objSqlitedb.InsertIntoDb("tblRoleDefinitionSP", strRecord);
                }

            }
            return bRet;
        }
        /// <summary>
        /// Lists every site user as "USER&lt;tab&gt; name" and every site group as
        /// "GROUP&lt;tab&gt;name&lt;tab&gt;members". PowerShell joins the member array with spaces,
        /// so users A and B produce "A; B;". Each name is registered through sp_GetUserGroupSPIDSP,
        /// and the first id per name is cached in UserList and copied to the SQLite table
        /// tblUserGroupSP.
        /// </summary>
        public bool ProccessAllUserGroup(SPSecurableObject Object, ref string strErr)
        {
            bool bRet = true;
            string strScript = "";


            strScript = "$site = Get-SPSite $args[0]";
            strScript = strScript + "\r\nforeach($user1 in $site.RootWeb.SiteUsers)";
            strScript = strScript + "\r\n{";
            // The space after the tab is removed later by Trim on data[1].
            strScript = strScript + "\r\n\"USER`t $($user1.Name)\"";
            strScript = strScript + "\r\n}";
            strScript = strScript + "\r\nforeach($sitegroup in $site.RootWeb.SiteGroups)";
            strScript = strScript + "\r\n{";
            strScript = strScript + "\r\n$Users=@()";
            strScript = strScript + "\r\nforeach($user in $sitegroup.Users)";
            strScript = strScript + "\r\n{";
            strScript = strScript + "\r\n$Users += $($user.Name) + \";\"";
            strScript = strScript + "\r\n}";
            strScript = strScript + "\r\n\"GROUP`t$($sitegroup.Name)`t$($Users)\"";
            strScript = strScript + "\r\n}";

            Collection<PSObject> results = psEngine.ExecuteScriptRemote(strScript, new object[] { Object.ObjectUrl }, strSPName, strSPUsername, strSPPassword);
            if (results.Count <= 0 && psEngine.bHadErrors)
            {
                strErr = psEngine.strErrMsg;
                bRet = false;
            }
            foreach (PSObject result in results)
            {
                string line = result.ToString();
                string[] data = line.Split(new char[] { '\t' });
                // Trimming here also normalises the "USER" and "GROUP" tags, though only
                // line.IndexOf decides which branch runs.
                data[0] = data[0].Trim();
                data[1] = data[1].Trim();
                string strAllMembers = "";
                int nIsGroup = 0;
                string strQuery = "";
                // Only lines that start with GROUP are groups; every other line, including the
                // USER lines, is stored as an individual with the group flag 0 and no member list.
                if (line.IndexOf("GROUP") == 0)
                {
                    strAllMembers = data[2];
                    nIsGroup = 1;
                    // Positional arguments: scan time, name, group flag 1, a blank, the member
                    // list, another blank, and the scan id.
                    strQuery = "EXECUTE [dbo].[sp_GetUserGroupSPIDSP] N'";
                    strQuery = strQuery + strScanTime + "', N'";
                    strQuery = strQuery + UpdateStringBeforeInsertion(data[1]) + "', ";
                    strQuery = strQuery + 1 + ", '";
                    strQuery = strQuery + " " + "', N'";
                    strQuery = strQuery + UpdateStringBeforeInsertion(data[2]) + "', N'";
                    strQuery = strQuery + " " + "',";
                    strQuery = strQuery + strScanID;                    
                }
                else
                {
                    nIsGroup = 0;
                    // Same argument layout as the group call, with flag 0 and an empty member
                    // list.
                    strQuery = "EXECUTE [dbo].[sp_GetUserGroupSPIDSP] N'";
                    strQuery = strQuery + strScanTime + "', N'";
                    strQuery = strQuery + UpdateStringBeforeInsertion(data[1]) + "', ";
                    strQuery = strQuery + 0 + ", '";
                    strQuery = strQuery + " " + "', N'";
                    strQuery = strQuery + "', N'";
                    strQuery = strQuery + " " + "',";
                    strQuery = strQuery + strScanID;
                    
                }
                int id = -1;
                ObjSqlDB.ExecuteAndRetrieveId(ref id, strQuery);
                // Users and groups share one dictionary, so a group named like an already stored
                // user keeps the user's id and is not written to SQLite.
                if (!UserList.ContainsKey(data[1]))
                {
                    UserList.Add(data[1], id);
                    string strRecord = id.ToString() + ",'" + strScanTime + "','" + UpdateStringBeforeInsertion(data[1]) + "','" + nIsGroup + "','" + " " + "','" + UpdateStringBeforeInsertion(strAllMembers) + "','" + " " + "'," + strScanID + ",' ',' ',' ',' ',' ',0,0";
                    
                    m_objSqlitedb.InsertIntoDb("tblUserGroupSP", strRecord);
                }

            }
            return bRet;
        }
        /// <summary>
        /// Puts left in the high 32 bits and right, reinterpreted as unsigned, in the low 32 bits.
        /// For example, left 2 and right -1 give 0x00000002FFFFFFFF = 12884901887. Without the uint
        /// cast, a negative right would sign-extend and overwrite the high half.
        /// </summary>
        public long MakeLong(int left, int right)
        {
            long l = left;
            l <<= 32;
            l |= (uint)right;

            return l;
        }
        /// <summary>
        /// Appends one row to the table and returns its new row count. On first use the table is
        /// created if null and given one argument-less DataColumn per value; such columns hold
        /// strings, so each value is stored as text. Any exception, such as a row with more values
        /// than there are columns, returns 0 and adds nothing.
        /// </summary>
        public int CreateDataTable(ref DataTable objDataTable, object[] objData)
        {
            int nRet = 0;
            try
            {
                if (objDataTable == null)
                {
                    objDataTable = new DataTable();
                }
                // Columns are only created when the table has none, so the first row fixes the
                // width for every later row.
                if (objDataTable.Columns.Count == 0)
                {
                    for (int i = 0; i < objData.Count(); i++)
                    {
                        objDataTable.Columns.Add(new DataColumn());
                    }
                }
                DataRow objRow = objDataTable.NewRow();
                objRow.ItemArray = objData;
                objDataTable.Rows.Add(objRow);
                nRet = objDataTable.Rows.Count;

            }
            catch (Exception ex)
            {
                return nRet;
            }
            return nRet;
        }
        /// <summary>
        /// Adds one 21-value row to the folder or file batch and flushes both batches to SQL Server
        /// once together they reach 10000 rows. The return value is true on error: a -1 sentinel in
        /// any id, or an exception. On that result ProcessSecurity writes the row to All_Records
        /// instead. The strFullItemName argument does not appear in the row.
        /// </summary>
        private bool PrepareBulkInsertion(int iSpServerID,
                                    Int64 nParentPathId,
                                    string stringItemName,
                                    string strFullItemName,
                                    int iScanID,
                                    int iFtype,
                                    bool bEveryone,
                                    bool bInherentenceBroken,
                                    int iOwnerid,
                                    int iInheritedId,
                                    int nSizeOrType,
                                    int nTotalPermStringID,
                                    int iDepth, Int64 iCurrentId,
                                    DateTime dtLastAccessDateTime)
        {
            bool bRetError;
            try
            {
                bRetError = false;
                string empty = "";
                short bEveryoneExcep = Convert.ToInt16(bEveryone);
                short nInheritedDBits = Convert.ToInt16(bInherentenceBroken);
                bool bIsFolder = false;
                // Only iFtype 1 goes to the folder table; ProcessSecurity passes 0 for files and 1
                // for every other type.
                if (iFtype == 1)
                {
                    bIsFolder = true;
                }

                // -1 marks an id that could not be resolved, so the row is rejected rather than
                // stored with a broken link.
                if (iInheritedId == -1 ||
                nTotalPermStringID == -1 ||
                nParentPathId == -1 ||
                iOwnerid == -1 ||
                iCurrentId == -1 ||
                m_iSpServerID == -1 ||
                iScanID == -1)
                {
                    bRetError = true;
                }
                else
                {
                    // Column order is fixed: 0, -1, scan time, server id, parent path id, item
                    // name, scan id, last access, everyone flag, inheritance flag, owner, total
                    // permission id, inherited id, size or type, five blanks, depth, current id.
                    // WriteDatatoLocalDB reads columns 1 to 20 by these positions.
                    object[] objTable = new object[]{0,-1, m_currDateTime, iSpServerID,  nParentPathId, stringItemName,
                            iScanID,        dtLastAccessDateTime, bEveryoneExcep, nInheritedDBits, iOwnerid,
                            nTotalPermStringID, iInheritedId, nSizeOrType, empty, empty, empty, empty, empty, iDepth, iCurrentId};
                    int nFolderRowCount = 0;
                    int nFileRowCount = 0;
                    if (bIsFolder)
                    {
                        nFolderRowCount = CreateDataTable(ref m_objFolderTable, objTable);
                        if (m_objFileTable != null)
                        {
                            nFileRowCount = m_objFileTable.Rows.Count;
                        }
                    }
                    else
                    {
                        nFileRowCount = CreateDataTable(ref m_objFileTable, objTable);
                        if (m_objFolderTable != null)
                        {
                            nFolderRowCount = m_objFolderTable.Rows.Count;
                        }
                    }
                    // The limit counts both tables together; for example, 9999 folder rows plus
                    // one file row triggers a flush.
                    if (nFolderRowCount + nFileRowCount >= 10000)
                    {
                        bool bFileTable = false;
                        bool bFolderTable = false;
                        // SQLBulkInsertion reports per table through the two flags; a flag left
                        // false sends that table's rows to SQLite BULK_RECORD with type 0 for
                        // folders and 1 for files.
                        ObjSqlDB.SQLBulkInsertion(m_objFolderTable, m_objFileTable, ref bFileTable, ref bFolderTable);
                        if(!bFolderTable)
                        {
                            WriteDatatoLocalDB(m_objFolderTable, 0);
                        }
                        if (!bFileTable)
                        {
                            WriteDatatoLocalDB(m_objFileTable, 1);
                        }

                        // Both tables are cleared after every flush attempt, so each row is handed
                        // to SQL Server or SQLite once and the next batch starts empty.
                        m_objFolderTable.Rows.Clear();
                        m_objFileTable.Rows.Clear();

                    }
                }
            }
            catch (Exception ex)
            {
                bRetError = true;
            }
            return bRetError;

        }
        /// <summary>
        /// Gives obj a 64-bit id built from its parent's site collection id (high half) and the
        /// checksum of its URL (low half). It also sets obj's site collection and a depth one below
        /// the parent, and queues a parent path row of id, scan id, checksum, URL length, URL and
        /// scan time. The same URL in the same site collection always yields the same id, which is
        /// how child rows point at this object.
        /// </summary>
        public Int64 UpdateDataTable(ref SPSecurableObject obj, SPSecurableObject Object)
        {
            long nReturn = 0;
            // The unmanaged UTF-16 copy lives only for the checksum call and is freed straight
            // after; the length passed is the character count.
            IntPtr pStr = Marshal.StringToHGlobalUni(obj.ObjectUrl);
            uint lngStringChksum = CalculateChecksum(pStr, obj.ObjectUrl.Length);
            Marshal.FreeHGlobal(pStr);

            // The uint checksum is cast to int without a check, so 0x80000001 becomes negative;
            // MakeLong restores its bit pattern in the low half.
            nReturn = MakeLong(Object.SiteCollectionID, (int)lngStringChksum);
            obj.CurrentID = nReturn;
            obj.SiteCollectionID = Object.SiteCollectionID;
            obj.nDepth = Object.nDepth + 1;
            object[] objRow = { nReturn, Convert.ToInt32(strScanID), (int)lngStringChksum, obj.ObjectUrl.Length, obj.ObjectUrl, m_currDateTime };

            CreateDataTable(ref objParentPathTable, objRow);
            // The flush passes 6 as the column count, matching the six values in objRow; on
            // failure the rows go to SQLite under the same table name.
            if (objParentPathTable.Rows.Count >= 10000)
            {
                bool bSuccess = ObjSqlDB.UpdateObjectDetails(objParentPathTable, 6, "tblParentPathSP");
                if (!bSuccess)
                {
                    WriteObjectDetailsToLocalDB(objParentPathTable, "tblParentPathSP");
                }
                objParentPathTable.Rows.Clear();
            }
            return nReturn;
        }
        /// <summary>
        /// Replaces only the last match, for example ("a;b;", ";", "") gives "a;b"; with no match
        /// the source comes back unchanged.
        /// </summary>
        public string ReplaceLastOccurrence(string Source, string Find, string Replace)
        {
            int Place = Source.LastIndexOf(Find);

            if (Place == -1)
                return Source;

            return Source.Remove(Place, Find.Length).Insert(Place, Replace);
        }
        /// <summary>
        /// Whitespace-only strings count as not empty.
        /// </summary>
        public bool IsEmpty(string s)
        {
            return s == null || s == string.Empty;
        }
        /// <summary>
        /// Returns the cached id for a role definition name or asks sp_GetRoleDefIDByNameSP once
        /// and caches the answer, whatever it is. A miss in TryGetValue sets nRoleID to 0, so the
        /// value handed to ExecuteAndRetrieveId starts at 0 and not -1.
        /// </summary>
        public int GetRoleDefID(string strRoleDef)
        {
            int nRoleID = -1;
            if (!RoleDefList.TryGetValue(strRoleDef, out nRoleID))
            {
                string strQuery = "EXECUTE [dbo].[sp_GetRoleDefIDByNameSP] N'" + UpdateStringBeforeInsertion(strRoleDef) + "', " + strScanID;
                ObjSqlDB.ExecuteAndRetrieveId(ref nRoleID, strQuery);
                if (!RoleDefList.ContainsKey(strRoleDef))
                {
                    RoleDefList.Add(strRoleDef, nRoleID);
                }
            }
            return nRoleID;
        }
        /// <summary>
        /// Same cache-then-query pattern for users and groups through sp_GetUserGroupSPIDByNameSP.
        /// Names already loaded by ProccessAllUserGroup skip the query; as with roles, a miss
        /// resets the id to 0 before the call.
        /// </summary>
        public int GeUserID(string strUserName)
        {
            int nUserWithPermID = -1;
            if (!UserList.TryGetValue(strUserName, out nUserWithPermID))
            {
                string strQuery = "EXECUTE [dbo].[sp_GetUserGroupSPIDByNameSP] N'" + UpdateStringBeforeInsertion(strUserName) + "', " + strScanID;
                ObjSqlDB.ExecuteAndRetrieveId(ref nUserWithPermID, strQuery);
                if (!UserList.ContainsKey(strUserName))
                {
                    UserList.Add(strUserName, nUserWithPermID);
                }
            }
            return nUserWithPermID;
        }
        /// <summary>
        /// Resolves a whole id-encoded permission string to one stored id through
        /// sp_GetTotalPermisionIdSP, sending the scan time as well, and caches it per string.
        /// </summary>
        public int GePermID(string strPerm)
        {
            int nID = -1;
            if (!PermIDList.TryGetValue(strPerm, out nID))
            {
                string  strQuery = "EXECUTE [dbo].[sp_GetTotalPermisionIdSP] N'" +
                                                    UpdateStringBeforeInsertion(strPerm) + "', " + strScanID + ",'" +
                                                    strScanTime + "'";
                ObjSqlDB.ExecuteAndRetrieveId(ref nID, strQuery);
                if (!PermIDList.ContainsKey(strPerm))
                {
                    PermIDList.Add(strPerm, nID);
                }
            }
            return nID;
        }
        /// <summary>
        /// Converts "member, role; role; # member, role; " into ids, keeping the separators. For
        /// example, "alice, Read; Edit; # bob, Full Control; " with ids alice=5, Read=2, Edit=3,
        /// bob=7 and Full Control=4 gives "5,2;3;#7,4;#". A segment without a comma throws at
        /// user[1], and ProcessSecurity's catch logs it and drops the row.
        /// </summary>
        public string ParsePermWithID(string perm)
        {
            string strFinal = "";
            string[] path = perm.Split(new char[] { '#' });
            foreach (string p in path)
            {
                string[] user = p.Split(new char[] { ',' });
                // Removing the last ';' stops Split from producing an empty trailing role name.
                user[1] = ReplaceLastOccurrence(user[1], ";", "");
                user[0] = user[0].Trim();
                int nUserWithPermID = GeUserID(user[0]);
                strFinal = strFinal + Convert.ToString(nUserWithPermID) + ",";
                string[] roleWithPerms = user[1].Split(new char[] { ';' });
                foreach (string role in roleWithPerms)
                {
                    string strRoleDef = role.Trim();
                    int nRoleID = GetRoleDefID(strRoleDef);
                    strFinal = strFinal + Convert.ToString(nRoleID) + ";";
                }
                // Every segment ends with '#', so the output always ends with '#' when the input
                // is non-empty.
                strFinal = strFinal + "#";
            }
            return strFinal;
        }
        /// <summary>
        /// Turns one GetUserAccess line into a stored row. The fields are URL, type, title,
        /// permissions, item id, list id, unique-assignment flag, owner, modified date and size.
        /// Object is the parent whose CurrentID becomes the parent path id, objCurrent is the
        /// container created from the preceding header line (or null), and nCurrentId is the row's
        /// own id from UpdateDataTable. Any exception is logged and the row is skipped.
        /// </summary>
        public void ProcessSecurity(ref SPSecurableObject Object, ref SPSecurableObject objCurrent, Int64 nCurrentId, string[] data)
        {
            //Bulk Insert

            try
            {
                // A line with fewer than nine fields throws when data[8] is read below and is
                // caught by the outer handler.
                string strSiteUrl = data[0];
                
                //Site  Url, type, FullItemName  
                //        data: Site1`tSite`t`tPerms
                string strType = data[1];
                string strFullItemName = data[2];
                // A site with an empty title is named by its URL instead.
                if (strType == "Site" && string.IsNullOrEmpty(strFullItemName))
                {
                    strFullItemName = strSiteUrl;
                }
                string strPerms = data[3];
                // Removes the trailing '#' that GetUserAccess appends after the last member, so
                // ParsePermWithID does not see an empty segment.
                strPerms = ReplaceLastOccurrence(strPerms, "#", "");
                string strItemUrl = data[4];
                string strItemId = data[5];
                string strlistid = data[6];
                string strLastAccessedBy = data[7];
                bool bEveryone = false;
                bool bInherentenceBroken = false;

                // The owner field is resolved like any user name, so an unknown owner costs one
                // stored procedure call.
                int nOwnerId = GeUserID(strLastAccessedBy);
                int nDepth = Object.nDepth + 1;
                // An empty or unparseable date keeps the current local time; parse failures are
                // logged with the raw text.
                DateTime dtLastAccessDateTime = DateTime.Now ;

                try
                {
                    if (!IsEmpty(data[8]))
                    dtLastAccessDateTime = Convert.ToDateTime(data[8]);
                }
                catch (Exception e)
                {
                    CSqlDataBase.WriteErrorLog("Convert.ToDateTime"+data[8]);
                }
               

                int nSizeOrType = 0;
                int nPermID = -1;
                // A non-empty permission field only appears for items with unique role
                // assignments, so it also marks inheritance as broken. An empty field copies the
                // parent's permission id and text instead.
                if (!IsEmpty(strPerms))
                {
                    nPermID = GePermID(ParsePermWithID(strPerms));
                    bInherentenceBroken = true;
                }
                else
                {
                    nPermID = Object.nPermId;
                    strPerms = Object.strPermString;
                }
                // Type codes: Site or Web give 0, List 1, Library 2, Folder 3. Files take their
                // size from data[9], and any other type stays 0.
                if (string.Equals(strType, "Site", StringComparison.OrdinalIgnoreCase) || string.Equals(strType, "Web", StringComparison.OrdinalIgnoreCase))
                {
                    nSizeOrType = 0;
                }
                else if (string.Equals(strType, "List", StringComparison.OrdinalIgnoreCase))
                {
                    nSizeOrType = 1;
                }
                else if (string.Equals(strType, "Library", StringComparison.OrdinalIgnoreCase))
                {
                    nSizeOrType = 2;
                }
                else if (string.Equals(strType, "Folder", StringComparison.OrdinalIgnoreCase))
                {
                    nSizeOrType = 3;
                }

                int ftype = 1; // 0 is for file, 1 is for everything else
                if (string.Equals(strType, "File", StringComparison.OrdinalIgnoreCase))
                {
                    ftype = 0; //Its a File
                    nCurrentId = 0;//every file will have 0 as current id as folders id will be unique to everything
                    if (!IsEmpty(data[9]))
                    {
                        nSizeOrType = Convert.ToInt32(data[9]);
                    }
                }
                else // if strType == site or Folder assign perm to this object as objects inside will refer their parent path as this objects id 
                {
                    // Storing the resolved permission on the container lets ProcessObject hand it
                    // on to the children queued under it. Files never reach this branch, and
                    // objCurrent is null when no header line preceded this row.
                    if (objCurrent != null)
                    {
                        objCurrent.nPermId = nPermID;
                        objCurrent.strPermString = strPerms;
                    }
                }
                
                
                //bulk insert fn
                if (PrepareBulkInsertion(Object.SiteCollectionID, Object.CurrentID, strFullItemName, strSiteUrl, Convert.ToInt32(strScanID),
                    ftype, bEveryone, bInherentenceBroken, nOwnerId, nPermID, nSizeOrType, nPermID, nDepth, nCurrentId, dtLastAccessDateTime))
                {
                    // Reached when an id was -1 or the batch step threw; the row is written to
                    // All_Records in SQLite instead and the local file is marked as holding data.
                    m_bPreserveLocalDb = true;
                    //write to local db
                    string strSiteCollURL = "";
                    // On a miss strSiteCollURL becomes null. UpdateStringBeforeInsertion then
                    // fails on Trim and returns null, which concatenates as an empty value.
                    SiteColList.TryGetValue(Object.SiteCollectionID, out strSiteCollURL);
                    string strQuery = "'";  //1 (SCAN_TIME)
                    strQuery = strQuery + UpdateStringBeforeInsertion(strFullItemName) + "' , '";    //2 (ITEM_NAME)
                    strQuery = strQuery + ftype.ToString() + "' , '";                 //3 (TYPE)
                    strQuery = strQuery + m_currDateTime.ToString("yyyy-MM-ddTHH:mm:ss") + "' , '";  //4 (MODIFIED_DATE_TIME)
                    strQuery = strQuery + dtLastAccessDateTime.ToString("yyyy-MM-ddTHH:mm:ss") + "' , '"; //5 (LAST_ACCESS_DATE_TIME)
                    if (bEveryone)
                    {
                        strQuery = strQuery + "true' , '";        //6 (AUTHENTICATED_USERS_FLAG)
                    }
                    else
                    {
                        strQuery = strQuery + "false' , '";        //6 (AUTHENTICATED_USERS_FLAG)
                    }
                    if (bInherentenceBroken)
                    {
                        strQuery = strQuery + "true' , '";        //7 (INHERITANCE_BROKEN_FLAG)
                    }
                    else
                    {
                        strQuery = strQuery + "false' , '";        //7 (INHERITANCE_BROKEN_FLAG)
                    }
                    strQuery = strQuery + UpdateStringBeforeInsertion(strSiteCollURL) + "' , '";     //8 (SITE_COLL_URL)
                    strQuery = strQuery + UpdateStringBeforeInsertion(strLastAccessedBy) + "' , '";  //9 (LAST_ACCESSED_BY)
                    // The permissions value here is the raw name text, not the id form, and it
                    // ends with a space before the closing quote.
                    strQuery = strQuery + UpdateStringBeforeInsertion(strPerms) + " ' , '";          //10 (PERMISSIONS)
                    // The server id column is always written as -1 in the fallback row.
                    strQuery = strQuery + "-1' , '";             //11 (SP_SERVER_ID)
                    strQuery = strQuery + strScanID + "' , ";     //12 (CURRENT_SCAN_ID)
                    strQuery = strQuery + nSizeOrType.ToString() + " , '"; //13(Size,Div,city etc)
                    strQuery = strQuery + Object.CurrentID.ToString() + "' , '";  //14 (Object unique ID)
                    strQuery = strQuery + nCurrentId.ToString() + "' , '";    //15 (parent unique id)
                    strQuery = strQuery + " " + "' , '";                                    //16 (BlockReason)
                    strQuery = strQuery + " " + "' , '";                                    //17 (AADUsers)
                    strQuery = strQuery + " " + "' , ";                                    //18 (Site owners group)
                    strQuery = strQuery + nDepth.ToString();                           //19 (Depth)
                    strQuery = strQuery + ", 0";            //20 (Is everyone present)
                    m_objSqlitedb.InsertIntoDb("All_Records", strQuery);

                }
            }
            catch (Exception ex)
            {
                CSqlDataBase.WriteErrorLog("ProcessSecurity: " + ex.Message);
            }
        }
        /// <summary>
        /// Trims the text and doubles each single quote, so " O'Neil " becomes "O''Neil" and can
        /// sit inside a quoted SQL literal. Null input makes Trim throw, and null is returned.
        /// </summary>
        internal string UpdateStringBeforeInsertion(string str)
        {
            try
            {
                str = str.Trim();
                str = str.Replace("'", "''");
                return str;
            }
            catch (Exception)
            {
            }
            return str;
        }

        /// <summary>
        /// Scans one queued object with a remote script. Header lines (WEBS, LIST or Folder) create
        /// child objects that are appended to strObjectList. Every other line is a GetUserAccess
        /// permission row passed to ProcessSecurity. Object is passed by ref because the Web case
        /// rewrites its id, depth and permissions for the steps that follow. Item and Document
        /// objects are not scanned.
        /// </summary>
        public void ProcessObject(ref SPSecurableObject Object)
        {
            // objSec carries the child created from a header line to the permission row that
            // GetUserAccess prints right after it, so that row can store its permissions on the
            // child.
            SPSecurableObject objSec = null;
            Int64 nRetID = -1;
            string strScript = "";
            switch (Object.ObjectType)
            {
                // The first script prints the web's own permission row and then one WEBS line per
                // direct sub-web. GetUserAccess runs before the loop, so the web's row arrives
                // first and sub-webs copy the id it produces.
                case SPSecurableObjectTypes.Web:
                    ///////////////This will get the web and sub webs in the format "TYPE`tUrl`tPermissions with comma seperated users ; seperated roles"
                    strScript = "$site = Get-SPWeb $args[0]";
                    strScript = strScript + "\r\n GetUserAccess -Item $site -ItemType 0";
                    strScript = strScript + "\r\nforeach($Web in $site.Webs)";
                    strScript = strScript + "\r\n{";
                    strScript = strScript + "\r\n\"WEBS`t$($Web.Url)\"";
                    strScript = strScript + "\r\n}";

                    Collection<PSObject> webScanResults = psEngine.ExecuteScriptRemote(strScript, new object[] { Object.ObjectUrl }, strSPName, strSPUsername, strSPPassword);
                    //Display the results from the script that was executed on the remote runspace.
                    foreach (PSObject psObject in webScanResults)
                    {
                        string strLine = psObject.ToString();
                        string[] strData = strLine.Split(new char[] { '\t' });
                        // Sub-webs inherit the parent's current id, permission id and text, and
                        // sit one level deeper; they are scanned later when the queue reaches
                        // them.
                        if( strLine.IndexOf("WEBS") == 0 )
                        {
                            //Create a webObject and continue the loop
                            //We cant add it directly to the stack as we are enumerating the stack in this loop
                            objSec = new SPSecurableObject();
                            objSec.ObjectUrl = strData[1];
                            objSec.SiteCollectionID = Object.SiteCollectionID;
                            objSec.ObjectType = SPSecurableObjectTypes.Web;
                            objSec.CurrentID = Object.CurrentID;
                            objSec.nDepth = Object.nDepth + 1;
                            objSec.nPermId = Object.nPermId;
                            objSec.strPermString = Object.strPermString;
                            strObjectList.Add(objSec);
                        }
                        else
                        {
                            //if the object has broken inheritance then we need to update the tables and change the IDs for the unique objects
                            objSec = new SPSecurableObject();
                            objSec.SiteCollectionID = Object.SiteCollectionID;
                            objSec.ObjectUrl = Object.ObjectUrl;
                            nRetID = UpdateDataTable(ref objSec, Object);
                            ProcessSecurity(ref Object, ref objSec, nRetID, strData);
                            Object.CurrentID = nRetID;
                            Object.nPermId = objSec.nPermId;
                            Object.strPermString = objSec.strPermString;
                            objSec = null;
                        }
                    }
                    //////At this point all webs have been entered into the stack so we can go to the immediate next phase
                    Object.nDepth = Object.nDepth + 1;
                    ////////////////This will get all the lists in the web
                    strScript = "$web = Get-SPWeb $args[0]";
                    
                    // Hidden lists are skipped. Each visible list prints a LIST header with base
                    // type and URL, followed by its own GetUserAccess row.
                    strScript = strScript + "\r\nforeach($List in $web.lists)";
                    
                    strScript = strScript + "\r\n{";
                    strScript = strScript + "\r\nif($List.Hidden -eq $false)";
                    strScript = strScript + "\r\n{";
                    strScript = strScript + "\r\n\"LIST`t$($List.BaseType)`t$($List.ParentWeb.Url)/$($List.RootFolder.Url)\"";
                    strScript = strScript + "\r\n GetUserAccess -Item $List -ItemType 1";
                    strScript = strScript + "\r\n}";
                    strScript = strScript + "\r\n}";
                    Collection<PSObject> docScanResults = psEngine.ExecuteScriptRemote(strScript, new object[] { Object.ObjectUrl }, strSPName, strSPUsername, strSPPassword);
                    foreach (PSObject psObject in docScanResults)
                    {
                        string strLine = psObject.ToString();
                        string[] strData = strLine.Split(new char[] { '\t' });
                        if (strLine.IndexOf("LIST") == 0)
                        {
                            //Create a Listobject and continue the loop
                            //We cant add it directly to the stack as we are enumerating the stack in this loop
                            objSec = new SPSecurableObject();
                            // Any base type text containing "List" becomes List; every other base
                            // type, such as DocumentLibrary, becomes Library.
                            if (strData[1].IndexOf("List") >= 0)
                            {
                                objSec.ObjectType = SPSecurableObjectTypes.List; 
                            }
                            else
                            {
                                objSec.ObjectType = SPSecurableObjectTypes.Library; 
                            }
                            objSec.SiteCollectionID = Object.SiteCollectionID;
                            // The list URL is the parent web URL joined to the root folder URL;
                            // WebUrl is kept because scanning the list needs the web for
                            // Get-SPWeb.
                            objSec.ObjectUrl = strData[2];
                            objSec.WebUrl = Object.ObjectUrl;
                            // The list's id and parent path row are created when its header is
                            // read, before its own permission row is processed.
                            nRetID = UpdateDataTable(ref objSec, Object);
                            strObjectList.Add(objSec);
                        }
                        else
                        {
                            // This is the list's own row: Object (the web) supplies the parent id,
                            // nRetID is the list's id, and objSec receives the permission for the
                            // list's children.
                            ProcessSecurity(ref Object, ref objSec, nRetID, strData);
                            objSec = null;
                        }
                    }
                    
                    break;
                case SPSecurableObjectTypes.List:
                case SPSecurableObjectTypes.Library:
                    // Fetches items of the list through an SPQuery with no folder set, which
                    // returns the root level only. Each folder prints a "Folder<tab>url" header
                    // before its row, and files print only their row.
                    strScript = "$web = Get-SPWeb $args[0]";
                    
                    strScript = strScript + "\r\n $List = $web.GetList($args[1])";
                    strScript = strScript + "\r\n $spqQuery = New-Object Microsoft.SharePoint.SPQuery";
                    strScript = strScript + "\r\n $spqQuery.Query = \"@<View><ViewFields><FieldRef Name='Title'/></ViewFields></View>\"";
                    strScript = strScript + "\r\n $splListItems = $List.GetItems($spqQuery) ";
                    strScript = strScript + "\r\n foreach ($Item in $splListItems) ";
                    strScript = strScript + "\r\n { ";
                    //Get title of the document if ItemTitle is nothing from documents
                    strScript = strScript + "\r\n     if($Item.Name)";
                    strScript = strScript + "\r\n     {$ItemTitle = $Item.Name}";
                    strScript = strScript + "\r\n     else{$ItemTitle = $Item.Title}";
                    strScript = strScript + "\r\n     if($Item.FileSystemObjectType -eq \"Folder\" )";
                    strScript = strScript + "\r\n     {$ItemUrl = \"$($List.ParentWeb.Url)/$($Item.Url)\"";
                    strScript = strScript + "\r\n     \"$($Item.FileSystemObjectType)`t$($ItemUrl)\"";
                    strScript = strScript + "\r\n     GetUserAccess  -Item $Item -ItemType 2";
                    strScript = strScript + "\r\n     }";
                    strScript = strScript + "\r\n     else";
                    strScript = strScript + "\r\n     {";
                    strScript = strScript + "\r\n         GetUserAccess -Item $Item -ItemType 2";
                    strScript = strScript + "\r\n     }";
                    strScript = strScript + "\r\n  }";

                    // Argument 0 is the web URL and argument 1 the list URL, which the script
                    // passes to Get-SPWeb and GetList.
                    Collection<PSObject> listScanResults = psEngine.ExecuteScriptRemote(strScript, new object[] { Object.WebUrl, Object.ObjectUrl }, strSPName, strSPUsername, strSPPassword);
                    foreach (PSObject psObject in listScanResults)
                    {
                        string strLine = psObject.ToString();
                        string[] strData = strLine.Split(new char[] { '\t' });
                        // Only the header printed for a folder starts with "Folder"; GetUserAccess
                        // rows start with the item URL.
                        if( strLine.IndexOf("Folder") == 0 )
                        {
                            objSec = new SPSecurableObject();
                            objSec.SiteCollectionID = Object.SiteCollectionID;
                            objSec.ObjectUrl = strData[1];
                            objSec.WebUrl = Object.WebUrl;
                            objSec.ListUrl = Object.ObjectUrl;
                            objSec.ObjectType = SPSecurableObjectTypes.Folder;
                            // Folders record this list as their ListUrl so their own scan can open
                            // the same list.
                            nRetID = UpdateDataTable(ref objSec, Object);
                            strObjectList.Add(objSec);
                        }
                        else
                        {
                            // File rows reuse the last nRetID and a null objSec, but
                            // ProcessSecurity sets a file's current id to 0 and does not touch
                            // objCurrent for files.
                            ProcessSecurity(ref Object, ref objSec, nRetID, strData);
                            objSec = null;
                        }
                    }
                    break;
                case SPSecurableObjectTypes.Folder:
                    // Same as the list scan, but the query's Folder is set to the folder at
                    // argument 2, so only items directly inside that folder are returned. Deeper
                    // folders are queued again.
                    strScript = "$web = Get-SPWeb $args[0]";
                    
                    strScript = strScript + "\r\n $List = $web.GetList($args[1])";
                    strScript = strScript + "\r\n $spqQuery = New-Object Microsoft.SharePoint.SPQuery";
                    strScript = strScript + "\r\n $spqQuery.Query = \"@<View><ViewFields><FieldRef Name='Title'/></ViewFields></View>\"";
                    strScript = strScript + "\r\n $spqQuery.Folder = $web.GetFolder($args[2])";
                    strScript = strScript + "\r\n $splListItems = $List.GetItems($spqQuery) ";
                    strScript = strScript + "\r\n foreach ($Item in $splListItems) ";
                    strScript = strScript + "\r\n { ";
                    //Get title of the document if ItemTitle is nothing from documents
                    strScript = strScript + "\r\n     if($Item.Name)";
                    strScript = strScript + "\r\n     {$ItemTitle = $Item.Name}";
                    strScript = strScript + "\r\n     else{$ItemTitle = $Item.Title}";
                    strScript = strScript + "\r\n     if($Item.FileSystemObjectType -eq \"Folder\" )";
                    strScript = strScript + "\r\n     {$ItemUrl = \"$($Item.Web.Url)/$($Item.Url)\"";
                    strScript = strScript + "\r\n     \"$($Item.FileSystemObjectType)`t$($ItemUrl)\"";
                    strScript = strScript + "\r\n     GetUserAccess -Item $Item -ItemType 2";
                    strScript = strScript + "\r\n     }";
                    strScript = strScript + "\r\n     else";
                    strScript = strScript + "\r\n     {";
                    strScript = strScript + "\r\n         GetUserAccess -Item $Item -ItemType 2";
                    strScript = strScript + "\r\n     }";
                    strScript = strScript + "\r\n  }";

                    // The folder scan needs the web, the list and the folder URL, which were
                    // copied down from the list object.
                    Collection<PSObject> folderScanResults = psEngine.ExecuteScriptRemote(strScript, new object[] { Object.WebUrl, Object.ListUrl, Object.ObjectUrl }, strSPName, strSPUsername, strSPPassword);
                    foreach (PSObject psObject in folderScanResults)
                    {
                        string strLine = psObject.ToString();
                        string[] strData = strLine.Split(new char[] { '\t' });
                        if( strLine.IndexOf("Folder") == 0 )
                        {
                            objSec = new SPSecurableObject();
                            objSec.SiteCollectionID = Object.SiteCollectionID;
                            objSec.ObjectUrl = strData[1];
                            objSec.WebUrl = Object.WebUrl;
                            objSec.ListUrl = Object.ListUrl;
                            objSec.ObjectType = SPSecurableObjectTypes.Folder;
                            nRetID = UpdateDataTable(ref objSec, Object);
                            strObjectList.Add(objSec);
                        }
                        else
                        {
                            ProcessSecurity(ref Object, ref objSec, nRetID, strData);
                            objSec = null;
                        }
                    }
                    break;
                case SPSecurableObjectTypes.Item:
                case SPSecurableObjectTypes.Document:
                    break;
                default:
                    break;
            }

            return;
        }
        public void _RunScanCompleted(SPPermO  sScan)
        {
        }
        /// <summary>
        /// Stores the server settings, rebuilds the scan time from the ticks, and creates the SQL
        /// wrapper with the SQL password passed through DecyptString. Returns the wrapper's error
        /// text, or an empty string when it has none. Must run before StartScan.
        /// </summary>
        public string InitSetting(string strDatasetName, string SPName, string SPUsername, string SPPassword, bool bIsOnline, string strSQLServerIP, string strDBName, string strSQLUserName, string strSQLPassword, bool bAuthentication, int iQueryTimeOut, int iConnTimeOut, Int64 nTicks)
        {
            m_bPreserveLocalDb = false;
            string strErr = "";
            m_bIsOnline = bIsOnline;
            strSPName = SPName;
            strSPUsername = SPUsername;
            strSPPassword = SPPassword;
            m_currDateTime = new DateTime(nTicks);
            // Only the SQL password is decoded; a password that is not in the encoded form passes
            // through DecyptString unchanged.
            ObjSqlDB = new CSqlDataBase(strDBName, strSQLServerIP, strSQLUserName, DecyptString(strSQLPassword), bAuthentication, iQueryTimeOut, iConnTimeOut);
            if (ObjSqlDB.m_strErrMsg != "")
            {
                strErr = ObjSqlDB.m_strErrMsg;
            }
            return strErr;
        }
        /// <summary>
        /// Runs four setup commands through a new engine with no server or credentials: enable
        /// remoting, set the trusted hosts value to the server name, raise the shell memory limit
        /// to 1024 MB, and start WinRM automatically. Setting TrustedHosts with -Value replaces the
        /// current value.
        /// </summary>
        public void ExecutePSCommand()
        {
            PowerShellEngine psutil = new PowerShellEngine();
            string strScript = "Enable-PSRemoting -Force";
            psutil.ExecuteScriptRemote(strScript, null, null, null, null);
            strScript = "Set-Item WSMan:localhost\\Client\\trustedhosts -Value $args[0] -Force";
            psutil.ExecuteScriptRemote(strScript, new object[] { strSPName }, null, null, null);
            strScript = "Set-Item WSMan:\\localhost\\Shell\\MaxMemoryPerShellMB 1024 -Force";
            psutil.ExecuteScriptRemote(strScript, null, null, null, null);
            strScript = "Set-Service WinRM -StartMode Automatic";
            psutil.ExecuteScriptRemote(strScript, null, null, null, null);
        }
        /// <summary>
        /// Runs a full scan for every entry of m_strSiteCollList and returns the collected error
        /// text. The SQLite connection is opened first and closed on every return path. In both
        /// branches, the rows of this scan id in three tables are deleted before new data arrives,
        /// and after the scan CleanOldRecords and sp_CreateTreeRelationTableSP run.
        /// </summary>
        public string StartScan(int nScanId, string strSqlitePath)
        {
            m_objSqlitedb.OpenConnection(strSqlitePath);
            strScanID = nScanId.ToString();
            // Every query in the scan uses this one formatted time, derived from the ticks given
            // to InitSetting.
            strScanTime = m_currDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
            var strSiteCollType = string.Empty;
            if (m_bIsOnline)
            {
                strSiteCollType = "1";
            }
            else
            {
                strSiteCollType = "0";
            }
            string strErr = String.Empty;
            string strQuery = String.Empty;

            // The online path copies this instance's connection and scan state into the static
            // Globals fields that SPPermO reads.
            if (m_bIsOnline)
            {
                //Call SharePoint online code.
                Globals.ObjSqlDB = ObjSqlDB;
                Globals.strScanID = strScanID;
                Globals.m_currDateTime = m_currDateTime;
                Globals.strScanTime = strScanTime;
                Globals.m_objSqlitedb = m_objSqlitedb;
                Globals.m_bPreserveLocalDb = m_bPreserveLocalDb;
                
                int nSiteCollID = 0;
                // The counter starts at 0 on every call, so the local site collection id given to
                // Globals is always 1.
                Globals.nSiteCollIdLocal = ++nSiteCollID;

                if (ObjSqlDB.IsOpen())
                {
                    // Deleting rows of this scan id first lets a scan id be rerun without
                    // duplicating role, site collection or permission rows.
                    strQuery = "delete from tblRoleDefinitionsSP where SCAN_ID = " + strScanID;
                    ObjSqlDB.ExecuteQuery(strQuery);
                    strQuery = "delete from tblSiteCollectionSP where SCAN_ID = " + strScanID;
                    ObjSqlDB.ExecuteQuery(strQuery);
                    strQuery = "delete from tblStrTotalPermSP where SCAN_ID = " + strScanID;
                    ObjSqlDB.ExecuteQuery(strQuery);
                }

                Globals.strErrMsg = "";
                foreach (string strSiteColl in m_strSiteCollList)
                {
                    strErr = "";
                    string strSite = strSiteColl;
                    SPCredentials creds = new SPCredentials();
                    creds.Site = strSite;
                    creds.UserName = strSPUsername;
                    creds.Password = strSPPassword;
                    SPPermO sc = new SPPermO();
                    sc.SPScanEndEvent += new SPScanEnd(_RunScanCompleted);
                    // Each site collection gets its own SPPermO with the same user name and
                    // password; a failure prefixes the error with the site URL at the end.
                    if (!sc.RunScanAndUpdateDB(creds, ObjSqlDB, ref strErr))
                    {
                        strErr = "Failed to connect : Error: " + strErr + strSite;
                    }

                    // Errors are joined with line breaks and skipped when already present. A
                    // successful site leaves strErr empty, and Contains of an empty string is
                    // true, so nothing is appended for it.
                    if (Globals.strErrMsg == "")
                    {
                        if (!Globals.strErrMsg.Contains(strErr))
                        {
                            Globals.strErrMsg = Globals.strErrMsg + strErr;
                        }
                    }
                    else
                    {
                        if (!Globals.strErrMsg.Contains(strErr))
                        {
                            Globals.strErrMsg = Globals.strErrMsg + "\r\n" + strErr;
                        }
                    }
                }
                
                strErr = Globals.strErrMsg;
                // SPPermO may set the shared flag while writing, so it is copied back to this
                // instance before returning.
                m_bPreserveLocalDb = Globals.m_bPreserveLocalDb;
            }
            else
            {
                // Remoting is configured locally first, then the same WinRM settings are applied
                // on the server through psEngine.
                ExecutePSCommand();
                string strScript = "Set-Item WSMan:localhost\\Client\\trustedhosts -Value $args[0] -Force";
                psEngine.ExecuteScriptRemote(strScript, new object[] { strSPName }, strSPName, strSPUsername, strSPPassword);
                strScript = "Set-Item WSMan:\\localhost\\Shell\\MaxMemoryPerShellMB 1024 -Force";
                psEngine.ExecuteScriptRemote(strScript, null, strSPName, strSPUsername, strSPPassword);
                strScript = "Set-Service WinRM -StartMode Automatic";
                psEngine.ExecuteScriptRemote(strScript, null, strSPName, strSPUsername, strSPPassword);

                // The SharePoint snap-in supplies Get-SPSite and Get-SPWeb for all later scripts.
                strScript = "Add-PSSnapin Microsoft.SharePoint.PowerShell";
                psEngine.ExecuteScriptRemote(strScript, null, strSPName, strSPUsername, strSPPassword);
                bool bAccesed = false;//This checks atleast one site in the sitecoll is accesible.
                foreach (string strSiteColl in m_strSiteCollList)
                {
                    string strSiteErr = "";
                    string strSite = strSiteColl;
                    // Errors from unreachable sites are collected without duplicates; reachable
                    // sites add nothing.
                    if (ISAccessSP(strSite, ref strSiteErr))
                    {
                        bAccesed = true;
                    }
                    else if (!strErr.Contains(strSiteErr))
                    {
                        strErr = strErr + strSiteErr;
                    }
                }
                // With no reachable site the method returns early, skipping the deletes,
                // CleanOldRecords and the tree relation step.
                if (!bAccesed)
                {
                    m_objSqlitedb.CloseConnection();
                    return strErr;
                }
                if (ObjSqlDB.IsOpen())
                {
                    strQuery = "delete from tblRoleDefinitionsSP where SCAN_ID = " + strScanID;
                    ObjSqlDB.ExecuteQuery(strQuery);
                    strQuery = "delete from tblSiteCollectionSP where SCAN_ID = " + strScanID;
                    ObjSqlDB.ExecuteQuery(strQuery);
                    strQuery = "delete from tblStrTotalPermSP where SCAN_ID = " + strScanID;
                    ObjSqlDB.ExecuteQuery(strQuery);
                }

                int nSiteCollId = 0;
                foreach (string strSiteColl in m_strSiteCollList)
                {
                    SPSecurableObject Object = new SPSecurableObject();
                    Object.ObjectUrl = strSiteColl;
                    Object.ObjectType = SPSecurableObjectTypes.Web;

                    int id = -1;
                    // The site collection type is "1" for online and "0" for on-premises, though
                    // this branch only runs on-premises.
                    strQuery = "EXECUTE [dbo].[sp_GetSiteCollectionIDSP] " +
                                            strScanID + ",N'" +
                                            UpdateStringBeforeInsertion(Object.ObjectUrl) + "'," + strSiteCollType;
                    ObjSqlDB.ExecuteAndRetrieveId(ref id, strQuery);
                    Object.SiteCollectionID = id;
                    Object.CurrentID = 0;//Initially the site collection object will have parentID as 0
                    // When the stored procedure leaves -1, the id continues from the last known
                    // one; for example, ids 4 then -1 give the second site collection 5.
                    if (id == -1)
                    {
                        nSiteCollId++;
                        Object.SiteCollectionID = nSiteCollId;
                    }
                    else
                    {
                        nSiteCollId = id;
                    }
                    // Dictionary.Add throws ArgumentException when the id is already present, and
                    // nothing in StartScan catches it.
                    SiteColList.Add(nSiteCollId, Object.ObjectUrl);
                    strObjectList.Add(Object);
                    // Users, groups and role definitions are loaded before any object is scanned,
                    // so most later name lookups hit the caches. A failure in either call replaces
                    // strErr with the engine's message.
                    ProccessAllUserGroup(Object, ref strErr);
                    ProccessAllRoleDefinition(Object, ref strErr);
                }
                // Defines GetLocalTime, which converts UTC to the server's standard time zone, and
                // GetUserAccess, which every scan script calls. GetUserAccess prints one ten-field
                // tab-separated line: URL, type, title, permissions, item id, list id, unique
                // flag, owner, local modified time and size. Permissions are only collected for
                // items with unique role assignments, as "member, role; role; #" per assignment.
                // The output matches what ProcessSecurity and ParsePermWithID parse.
                strScript = ("Function GetLocalTime($UTCTime)\r\n"
                            + "                            {\r\n"
                            + "                                $strCurrentTimeZone = (Get-WmiObject win32_timezone).StandardName\r\n"
                            + "                                $TZ = [System.TimeZoneInfo]::FindSystemTimeZoneById($strCurrentTimeZone)\r\n"
                            + "                                $LocalTime = [System.TimeZoneInfo]::ConvertTimeFromUtc($UTCTime, $TZ)\r\n"
                            + "                                Return $LocalTime\r\n"
                            + "                            }\r\n"
                            + "                            Function GetUserAccess($Item, $ItemType)\r\n"
                            + "                            {\r\n"
                            + "                                $Size = 0\r\n"
                            + "                                $Guid=@()\r\n"
                            + "                                $ItemUrl=@()\r\n"
                            + "                                $Type=@()\r\n"
                            + "                                $ItemTitle=@()\r\n"
                            + "                                $modifiedDate=@()\r\n"
                            + "                                if($ItemType -eq 0)\r\n"
                            + "                                {\r\n"
                            + "                                    $Type=\"Site\"\r\n"
                            + "#$Type=\"$($Item.BaseType)\"\r\n"
                            + "                                    if($Item.Name)\r\n"
                            + "                                    {$ItemTitle = $Item.Name}\r\n"
                            + "                                    else\r\n"
                            + "                                    {$ItemTitle = $Item.Title}\r\n"
                            + "                                    \r\n"
                            + "                                    $ItemUrl = \"$($Item.Url)\"\r\n"
                            + "                                    $modifiedDate = [datetime]$Item.LastItemModifiedDate\r\n"
                            + "                                    $modifiedDate = GetLocalTime($modifiedDate);\r\n"
                            + "                                    $modifiedDate = $modifiedDate.ToString(\"yyyy-MM-ddTHH:mm:ss\")\r\n"
                            + "                                    $Guid = $($Item.ID)\r\n"
                            + "                                }\r\n"
                            + "                                elseif($ItemType -eq 1) \r\n"
                            + "                                {\r\n"
                            + "                                    if ($Item.BaseType -eq [Microsoft.SharePoint.SPBaseType]::DocumentLibrary)\r\n"
                            + "                                    {\r\n"
                            + "                                        $Type=\"Library\"\r\n"
                            + "                                    }\r\n"
                            + "                                    else\r\n"
                            + "                                    {\r\n"
                            + "                                        $Type=\"List\"\r\n"
                            + "                                    }\r\n"
                            + "                                    if($Item.Name)\r\n"
                            + "                                    {$ItemTitle = $Item.Name}\r\n"
                            + "                                    else{$ItemTitle = $Item.Title}\r\n"
                            + "                                    $ItemUrl = \"$($Item.ParentWeb.Url)/$($Item.RootFolder.Url)\"\r\n"
                            + "                                    $modifiedDate = [datetime]$Item.LastItemModifiedDate\r\n"
                            + "                                    $modifiedDate = GetLocalTime($modifiedDate);\r\n"
                            + "                                    $modifiedDate = $modifiedDate.ToString(\"yyyy-MM-ddTHH:mm:ss\")\r\n"
                            + "                                    $Guid = $($Item.ID)\r\n"
                            + "                                 }\r\n"
                            + "                                elseif($ItemType -eq 2)\r\n"
                            + "                                {\r\n"
                            + "                                    $Type=\"$($Item.FileSystemObjectType)\"\r\n"
                            + "                                    if($Item.Name)\r\n"
                            + "                                    {$ItemTitle = $Item.Name}\r\n"
                            + "                                    else{$ItemTitle = $Item.Title}\r\n"
                            + "                                    $ItemUrl = \"$($Item.Web.Url)/$($Item.Url)\"\r\n"
                            + "                                    $modifiedDate = [datetime]$Item[\"Modified\"];\r\n"
                            + "                                    $modifiedDate = GetLocalTime($modifiedDate);\r\n"
                            + "                                    $modifiedDate = $modifiedDate.ToString(\"yyyy-MM-ddTHH:mm:ss\")\r\n"
                            + "                                    $Size = ($item.file).length\r\n"
                            + "                                    $Guid = $Item[\"UniqueId\"];\r\n"
                            + "                                }\r\n"
                            + "                                if($Item.HasUniqueRoleAssignments -eq $True)\r\n"
                            + "\t                            {\r\n"
                            + "                                     $FinalPerm=@()\r\n"
                            + "\t                                #Get all the users granted permissions to the item\r\n"
                            + "\t                                foreach($ItemRoleAssignment in $Item.RoleAssignments ) \r\n"
                            + "\t                                { \r\n"
                            + "                                         $UserID=@()\r\n"
                            + "                                         $RoleDef=@()\r\n"
                            + "\t\t                                #Is it a User Account?\r\n"
                            + "\t\t                                if($ItemRoleAssignment.Member.userlogin)    \r\n"
                            + "\t\t                                {\r\n"
                            + "\t\t\t                                $ItemUserPermissions=@()\r\n"
                            + "\t\t\t                                foreach ($RoleDefinition  in $ItemRoleAssignment.RoleDefinitionBindings)\r\n"
                            + "\t\t\t                                {\r\n"
                            + "\t\t\t\t                                $ItemUserPermissions += $RoleDefinition.Name +\";\"\r\n"
                            + "\t\t\t                                }\r\n"
                            + "                                            $UserID += $ItemRoleAssignment.Member.Name +\",\"\r\n"
                            + "                                            $RoleDef += $ItemUserPermissions \r\n"
                            + "                                            $FinalPerm += $UserID + $RoleDef +\"#\"              \r\n"
                            + "\t\t                                }\r\n"
                            + "\t\t                                #Its a SharePoint Group, So search inside the group and check if the user is member of that group\r\n"
                            + "\t\t                                else  \r\n"
                            + "\t\t                                {\r\n"
                            + "                                            if($ItemRoleAssignment.member.users.Count)\r\n"
                            + "                                            {\r\n"
                            + "\t\t\t\t\t                            $ItemGroupPermissions=@()\r\n"
                            + "\t\t\t\t\t                            foreach ($RoleDefinition  in $ItemRoleAssignment.RoleDefinitionBindings)\r\n"
                            + "\t\t\t\t\t                            {\r\n"
                            + "\t\t\t\t\t\t                            $ItemGroupPermissions += $RoleDefinition.Name +\";\"\r\n"
                            + "\t\t\t\t\t                            } \r\n"
                            + "                                                $UserID += $ItemRoleAssignment.Member.Name +\",\"\r\n"
                            + "                                                $RoleDef += $ItemGroupPermissions\r\n"
                            + "                                                $FinalPerm += $UserID + $RoleDef +\"#\"                               \r\n"
                            + "\r\n"
                            + "                                            }\r\n"
                            + "                                            else\r\n"
                            + "                                            {\r\n"
                            + "                                                #Get the Group's Permissions on site\r\n"
                            + "\t\t\t\t                                $ItemGroupPermissions=@()\r\n"
                            + "\t\t\t\t                                foreach ($RoleDefinition  in $ItemRoleAssignment.RoleDefinitionBindings)\r\n"
                            + "\t\t\t\t                                {\r\n"
                            + "\t\t\t\t\t                                $ItemGroupPermissions += $RoleDefinition.Name +\";\"\r\n"
                            + "\t\t\t\t                                }    \r\n"
                            + "                                                $UserID += $ItemRoleAssignment.Member.Name +\",\"\r\n"
                            + "                                                $RoleDef += $ItemGroupPermissions\r\n"
                            + "                                                $FinalPerm += $UserID + $RoleDef +\"#\"\r\n"
                            + "                                            }\r\n"
                            + "                                        }\r\n"
                            + "\t\t                            }\t\r\n"
                            + "                                    \"$($ItemUrl)`t$($Type)`t$($ItemTitle)`t$($FinalPerm)`t$($Item.ID)`t$($Item.ParentList.ID)`t$($Item.HasUniqueRoleAssignments)`t$($Item.Owner)`t$($modifiedDate)`t$($Size)\"\r\n"
                            + "\t                            }\r\n"
                            + "                                else\r\n"
                            + "                                {\r\n"
                            + "                                    \"$($ItemUrl)`t$($Type)`t$($ItemTitle)`t$($FinalPerm)`t$($Item.ID)`t$($Item.ParentList.ID)`t$($Item.HasUniqueRoleAssignments)`t$($Item.Owner)`t$($modifiedDate)`t$($Size)\"\r\n"
                            + "                                }\r\n"
                            + "                            }");

                // This script must run before the queue is processed, because the scan scripts
                // call GetUserAccess by name.
                psEngine.ExecuteScriptRemote(strScript, null, strSPName, strSPUsername, strSPPassword);
                if (ObjSqlDB.IsOpen())
                {
                    //Clear all ParentPath of the current Scan Id
                    strQuery = "delete from tblParentPathSP where  SCAN_ID = " + strScanID;
                    // Parent path rows of this scan id are cleared before UpdateDataTable starts
                    // queuing new ones.
                    ObjSqlDB.ExecuteQuery(strQuery);
                }
                // Each pass scans the front object and then removes it; ProcessObject appends
                // children while it runs, so the loop ends only when the whole tree has been
                // walked.
                while (strObjectList.Count > 0)
                {
                    SPSecurableObject item1 = strObjectList.First();
                    ProcessObject(ref item1);
                    strObjectList.Remove(item1);
                }
                // Flushes parent path rows left below the 10000-row threshold, with the same
                // SQLite fallback as UpdateDataTable.
                if (objParentPathTable.Rows.Count > 0)
                {
                    bool bSuccess = ObjSqlDB.UpdateObjectDetails(objParentPathTable, 6, "tblParentPathSP");
                    if (!bSuccess)
                    {
                        WriteObjectDetailsToLocalDB(objParentPathTable, "tblParentPathSP");
                    }
                    objParentPathTable.Rows.Clear();
                    
                }

                // Flushes the remaining folder and file rows, diverting any table the bulk
                // insertion rejects to SQLite.
                if (!( m_objFolderTable.Rows.Count == 0 && m_objFileTable.Rows.Count == 0))
                {
                    bool bFileTable = false;
                    bool bFolderTable = false;
                    ObjSqlDB.SQLBulkInsertion(m_objFolderTable, m_objFileTable, ref bFileTable, ref bFolderTable);
                    if (!bFolderTable)
                    {
                        WriteDatatoLocalDB(m_objFolderTable, 0);
                    }
                    if (!bFileTable)
                    {
                        WriteDatatoLocalDB(m_objFileTable, 1);
                    }

                    m_objFolderTable.Rows.Clear();
                    m_objFileTable.Rows.Clear();
                }
            }
            // Both branches end here; CleanOldRecords gets the scan id and scan time, and the tree
            // relation procedure runs for this scan id.
            ObjSqlDB.CleanOldRecords(strScanID,strScanTime);
            strQuery = "EXECUTE [dbo].[sp_CreateTreeRelationTableSP] " + strScanID;
            ObjSqlDB.ExecuteQuery(strQuery);
            m_objSqlitedb.CloseConnection();
            return strErr;
        }
        /// <summary>
        /// Copies each batch row into SQLite BULK_RECORD as quoted values: the type (0 folder, 1
        /// file) followed by columns 1 to 20 of the row layout from PrepareBulkInsertion. Each
        /// value keeps a space before its closing quote, for example "'0 ' , '-1 ' , ...". The
        /// dates in columns 2 and 7 are parsed back and reformatted, and only the item name in
        /// column 5 has its quotes doubled. Any exception ends the loop silently, after the
        /// preserve flag is already set.
        /// </summary>
        private void WriteDatatoLocalDB(DataTable objDatatable, int iType)
        {
            m_bPreserveLocalDb = true;
            string strType = iType.ToString();
            try
            {
                foreach (DataRow objRow in objDatatable.Rows)
                {
                    string strQuery = "'" + strType + " ' , '";
                    string strData = objRow[1].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = Convert.ToDateTime(objRow[2]).ToString("yyyy-MM-ddTHH:mm:ss");
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[3].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[4].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = UpdateStringBeforeInsertion(objRow[5].ToString());
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[6].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = Convert.ToDateTime(objRow[7]).ToString("yyyy-MM-ddTHH:mm:ss");
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[8].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[9].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[10].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[11].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[12].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[13].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[14].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[15].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[16].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[17].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[18].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[19].ToString();
                    strQuery = strQuery + strData + " ' , '";
                    strData = objRow[20].ToString();
                    strQuery = strQuery + strData + " ' ";
                    m_objSqlitedb.InsertIntoDb("BULK_RECORD", strQuery);

                }
            }
            catch (Exception)
            {
            }

        }
        /// <summary>
        /// Writes each row of any table to SQLite as comma-separated quoted values with a trailing
        /// space inside each quote. For example, the values 5 and abc become "'5 ','abc '", and
        /// TrimEnd drops the final comma. DateTime values are formatted as yyyy-MM-ddTHH:mm:ss;
        /// other values have their quotes doubled. Exceptions are swallowed, and the preserve flag
        /// is set first.
        /// </summary>
        private void WriteObjectDetailsToLocalDB(DataTable objDataTable, string strTableName)
        {
            m_bPreserveLocalDb = true;
            try
            {
                foreach (DataRow objRow in objDataTable.Rows)
                {
                    string strQuery = "";
                    foreach (var item in objRow.ItemArray)
                    {
                        string strData = "";
                        if (item.GetType().Equals(typeof(DateTime)))
                        {
                            strData = Convert.ToDateTime(item).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        else
                        {
                            strData = UpdateStringBeforeInsertion(item.ToString());
                        }
                        strQuery = strQuery + "'" + strData + " '" + ",";
                    }
                    strQuery = strQuery.TrimEnd(',');
                    m_objSqlitedb.InsertIntoDb(strTableName, strQuery);
                }
            }
            catch (Exception)
            {
            }
        }
        private void InitializeDataTables()
        {
        }
        #endregion
    }
}
