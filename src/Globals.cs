/*
 * Holds the process-wide scan state and the helpers that turn scanned SharePoint objects into rows
 * for bulk storage. InsertObjectSP turns an object's permission text into an ID using
 * ParsePermWithID and GePermID, then queues a row through PrepareBulkInsertion into the folder or
 * file DataTable. Those lookups cache name-to-ID pairs in static dictionaries, and each cache miss
 * runs a stored procedure through ObjSqlDB. UpdateDataTable builds an object's 64-bit ID from its
 * site collection ID and a native checksum of its URL, then queues a parent-path row. The pending
 * tables flush to the database at 10000 rows, and failed writes go to SQLite through
 * m_objSqlitedb. strScanID, strScanTime, m_currDateTime, ObjSqlDB and m_objSqlitedb must be set
 * before any of these methods run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

namespace SharePointPerm
{
    internal class Globals
    {
        #region Public Vars
        /// <summary>
        /// Scan identifier held as text; it is concatenated directly into stored-procedure calls
        /// and parsed with Convert.ToInt32 elsewhere, so it must hold an integer.
        /// </summary>
        public static string strScanID
        {
            get;
            set;
        }

        /// <summary>
        /// Passed quoted into sp_GetTotalPermisionIdSP by GePermID.
        /// </summary>
        public static string strScanTime
        {
            get;
            set;
        }

        public static string strErrMsg
        {
            get;
            set;
        }

        public static int nSiteCollIdLocal
        {
            get;
            set;
        }

        #endregion

        #region Dictionary member

        /// <summary>
        /// Caches keyed by user or group name, role definition name, and encoded permission string;
        /// each maps to the database ID returned on the first lookup, so repeated names cost one
        /// stored-procedure call per run.
        /// </summary>
        public static Dictionary<string, int> UserList = new Dictionary<string, int>();
        public static Dictionary<string, int> RoleDefList = new Dictionary<string, int>();
        public static Dictionary<string, int> PermIDList = new Dictionary<string, int>();
        #endregion Dictionary member

        #region Object member
        /// <summary>
        /// Contains security information about the scopes of SharePoint objects
        /// </summary>
        public static List<SPSecurableObject> strObjectList = new List<SPSecurableObject>();
        #endregion Object member

        #region Attribute member
        /// <summary>
        /// Contains a list of site collections(URL, id)
        /// </summary>
        public static Dictionary<int, string> SiteColList = new Dictionary<int, string>();
        /// <summary>
        ///Current Scan Date and Time
        /// </summary>
        public static DateTime m_currDateTime = new DateTime();

        /// <summary>
        /// iSpServerID stores the Id of the current SharePoint Server, stored in instance table in DB
        /// </summary>
        public static int m_iSpServerID;

        /// <summary>
        /// iSiteCollectionID stores the Id of the scanning site collection, stored in SiteCollection Table
        /// </summary>
        public static int SiteCollectionID;



        #endregion Attribute member

        #region Data member

        /// <summary>
        /// tblParentPathSP
        /// </summary>
        public static DataTable objParentPathTable = new DataTable();

        #endregion Data member

        #region Class member
        /// <summary>
        /// Database wrapper used for the ID lookups and the bulk flushes; it must be assigned
        /// before GetRoleDefID, GeUserID, GePermID or any flush.
        /// </summary>
        public static CSqlDataBase ObjSqlDB;
        #endregion Class member

        #region Table member
        /// <summary>
        /// Pending folder and file rows; CreateDataTable adds their columns on the first row, and
        /// PrepareBulkInsertion clears their rows after each flush.
        /// </summary>
        public static DataTable m_objFolderTable = new DataTable(); //tblFolderSP
        public static DataTable m_objFileTable = new DataTable(); //tblFileSP

        #endregion Table member

        #region Local database member
        /// <summary>
        /// Local SQLite store that receives records when database insertion fails.
        /// </summary>
        public static SQLiteHelper m_objSqlitedb;

   

        #endregion
        #region DLL import

        /// <summary>
        /// Native checksum; UpdateDataTable passes a pointer to a UTF-16 copy of the URL and the
        /// URL's character count as the second argument.
        /// </summary>
        [DllImport("CheckSum.dll", EntryPoint = "CalculateChecksum")]
        public static extern uint CalculateChecksum(IntPtr strFileName, int nClassificationType);
        #endregion

        /// <summary>
        /// Set to true whenever a record is written to the local SQLite store; no code here resets
        /// it.
        /// </summary>
        public static bool m_bPreserveLocalDb
        {
            get;
            set;
        }

        /// <summary>
        /// Replaces only the final match and returns Source unchanged when Find is absent; e.g.
        /// ("Read;Edit;", ";", "") finds index 9, removes one character and gives "Read;Edit".
        /// </summary>
        public static string ReplaceLastOccurrence(string Source, string Find, string Replace)
        {
            int place = Source.LastIndexOf(Find);

            if (place == -1)
                return Source;

            return Source.Remove(place, Find.Length).Insert(place, Replace);
        }
        /// <summary>
        /// Only null and "" count as empty; a whitespace-only string returns false.
        /// </summary>
        public static bool IsEmpty(string s)
        {
            return s == null || s == string.Empty;
        }


        /// <summary>
        /// On a cache miss, TryGetValue leaves RoleDefID at 0, so the ref value handed to
        /// ExecuteAndRetrieveId starts at 0, not -1. The cache key is the name as given, while the
        /// query uses the trimmed, quote-doubled form.
        /// </summary>
        public static int GetRoleDefID(string strRoleDef)
        {
            int RoleDefID = -1;

            if (!RoleDefList.TryGetValue(strRoleDef, out RoleDefID))
            {

                //Add to DB
                string selectStatement;

                selectStatement = "EXECUTE [dbo].[sp_GetRoleDefIDByNameSP] N'" + UpdateStringBeforeInsertion(strRoleDef) + "', "
                    + strScanID;

                ObjSqlDB.ExecuteAndRetrieveId(ref RoleDefID, selectStatement);

                // Guards Add against a duplicate-key exception.
                if (!RoleDefList.ContainsKey(strRoleDef))
                {
                    //Add to dict for difference checks
                    RoleDefList.Add(strRoleDef, RoleDefID);
                }

            }
            return RoleDefID;
        }

        /// <summary>
        /// Same cache-then-stored-procedure pattern as GetRoleDefID, for user and group names.
        /// </summary>
        public static int GeUserID(string strUserName)
        {
            int UserId = -1;

            if (!UserList.TryGetValue(strUserName, out UserId))
            {

                //Add to DB
                string selectStatement;

                selectStatement = "EXECUTE [dbo].[sp_GetUserGroupSPIDByNameSP] N'" + UpdateStringBeforeInsertion(strUserName) + "', "
                        + strScanID;

                ObjSqlDB.ExecuteAndRetrieveId(ref UserId, selectStatement);
                if (!UserList.ContainsKey(strUserName))
                {
                    //Add to dict for difference checks
                    UserList.Add(strUserName, UserId);
                }

            }
            return UserId;
        }

        /// <summary>
        /// The key is the encoded string from ParsePermWithID, made only of digits, commas,
        /// semicolons and '#'; it goes into the query without quote doubling.
        /// </summary>
        public static int GePermID(string strPerm)
        {

            int nPermId = -1;

            if (!PermIDList.TryGetValue(strPerm, out nPermId))
            {
                string selectStatement;

                selectStatement = "EXECUTE [dbo].[sp_GetTotalPermisionIdSP] N'" + strPerm + "', "
                   + strScanID + ",'" + strScanTime + "'";

                ObjSqlDB.ExecuteAndRetrieveId(ref nPermId, selectStatement);

                if (!PermIDList.ContainsKey(strPerm))
                {
                    //Add to dict for difference checks
                    PermIDList.Add(strPerm, nPermId);
                }
            }

            return nPermId;
        }

        /// <summary>
        /// Expects '#'-separated entries of the form "owner,role;role;". Each entry must contain a
        /// comma, or index [1] throws. The option list must end with ';', because the last
        /// semicolon is removed wherever it sits. Example: "Owners,Full Control;Read;" with IDs 7,
        /// 1 and 2 becomes "7,1;2;#".
        /// </summary>
        public static string ParsePermWithID(string perm)
        {

            string strTotalPerm = "";

            string[] strSplittedByHash;
            // this array will store the substrings splitted by '#' delimiter.
            strSplittedByHash = perm.Split('#');

            foreach (string s_currPair in strSplittedByHash)
            {
                // this array will store the second-level substrings splitted by ',' delimiter.
                string[] strSplittedByComma = s_currPair.Split(',');

                // Remove the last semicolon from the options
                strSplittedByComma[1] = ReplaceLastOccurrence(strSplittedByComma[1], ";", "");

                string OwnerName = strSplittedByComma[0].Trim();

                //owner string
                int nOwnerID = GeUserID(OwnerName);
                // The owner's numeric ID followed by a comma starts each encoded entry.
                strTotalPerm += Convert.ToString(nOwnerID) + ",";

                //each option separated by semicolon
                string[] strSplittedBySemiColon = strSplittedByComma[1].Split(';');

                //each option

                foreach (string s_currOption in strSplittedBySemiColon)
                {
                    string option = s_currOption.Trim();
                    int RoleDefID = GetRoleDefID(option);

                    strTotalPerm += Convert.ToString(RoleDefID) + ";";
                }
                // Every entry, including the last, is closed with '#'.
                strTotalPerm += "#";

            }

            return strTotalPerm;
        }


        //Fill datatable
        public static int CreateDataTable(ref DataTable objDataTable, object[] objData)
        {
            // Appends objData as one row and returns the new row count, or 0 if adding fails. It
            // creates the table if null and, on first use, adds one untyped column per value. A
            // later row with more values than columns makes the ItemArray assignment throw, so 0
            // is returned.
            int Count = 0;

            try
            {
                if (objDataTable == null)
                {
                    objDataTable = new DataTable();
                }

                if (objDataTable.Columns.Count == 0)
                {
                    for (int i = 0; i < objData.Count(); i++)
                    {
                        objDataTable.Columns.Add(new DataColumn());
                    }
                }

                var row = objDataTable.NewRow();
                row.ItemArray = objData;

                objDataTable.Rows.Add(row);
                Count = objDataTable.Rows.Count;
            }
            catch (Exception ex)
            {
                return Count;
            }

            return Count;

        }

        /// <summary>
        /// Bulkinserion
        /// </summary>
        /// <returns>true if the record could not be queued for bulk insertion</returns>
        public static bool PrepareBulkInsertion(int iSpServerID, long nParentPathId,
            string stringItemName, string strFullItemName, int iScanID, int iFtype, bool bEveryone, bool bInherentenceBroken, int iOwnerid, int iInheritedId, int nSizeOrType,
             int nTotalPermStringID, int iDepth,
            long iCurrentId, DateTime dtLastAccessDateTime)
        {
            // Returns true when any key ID is -1 or an exception occurs; otherwise it queues a
            // 21-value row. WriteDatatoLocalDB reads that row layout by index, with DateTimes at
            // positions 2 and 7. The iSpServerID parameter is written into the row, while the -1
            // check reads the static m_iSpServerID.
            bool bInsertionFailed = false;

            try
            {
                string strtemp = "";

                //Insert into Db
                short nEveryone;
                short nInheritance;
                bool bIsFolder;

                nEveryone = Convert.ToInt16(bEveryone);
                nInheritance = Convert.ToInt16(bInherentenceBroken);

                bIsFolder = false;
                // Type 1 sends the row to the folder table and any other value to the file table.
                if (iFtype == 1)
                    bIsFolder = true;

                // A -1 marks an ID lookup that produced no value.
                if (iInheritedId == -1 || nTotalPermStringID == -1 || nParentPathId == -1
                    || iOwnerid == -1 || iCurrentId == -1
                    || m_iSpServerID == -1 || iScanID == -1
                )
                {
                    bInsertionFailed = true;
                }
                else
                {
                    //FIlling the datarow with values
                    //In form of array of objects
                    object[] objData = new object[]{
                            0, // nExplicitRootPerm,
                            -1, // nExplicitSiteLatestScanId,
                            m_currDateTime,
                            iSpServerID,
                            nParentPathId, //nParentPathId,
                            stringItemName,
                            iScanID,
                            dtLastAccessDateTime,
                            nEveryone,
                            nInheritance,
                            iOwnerid,
                            nTotalPermStringID,
                            iInheritedId,
                            nSizeOrType,
                            strtemp,
                            strtemp,  //nOwnerID
                            strtemp,
                            strtemp,
                            strtemp,
                            iDepth,
                            iCurrentId
                    };
                    // Counts from both tables are summed, so the threshold covers folders and
                    // files together: 6000 folders plus 4000 files reach 10000 and flush both
                    // tables at once.
                    int nRowCountFolder = 0, nRowCountFile = 0, nRowCountTotal = 0;

                    if (bIsFolder)
                    {
                        nRowCountFolder = CreateDataTable(ref m_objFolderTable, objData);
                        if (m_objFileTable != null)
                            nRowCountFile = m_objFileTable.Rows.Count;
                    }
                    else
                    {
                        nRowCountFile = CreateDataTable(ref m_objFileTable, objData);
                        if (m_objFolderTable != null)
                            nRowCountFolder = m_objFolderTable.Rows.Count;
                    }

                    nRowCountTotal = nRowCountFolder + nRowCountFile;

                    if (nRowCountTotal >= 10000)
                    {
                        bool bFolder = false, bFile = false;
                        ObjSqlDB.SQLBulkInsertion(m_objFolderTable, m_objFileTable, ref bFolder, ref bFile);
                        // Only the rows are cleared; the columns stay, so the next CreateDataTable
                        // call reuses the schema.
                        m_objFolderTable.Rows.Clear();
                        m_objFileTable.Rows.Clear();
                    }

                }
            }
            catch (Exception)
            {
                // Any exception, including one from the flush, reports failure, which makes
                // InsertObjectSP write the record to SQLite.
                bInsertionFailed = true;
            }


            return bInsertionFailed;



        }


        /// <summary>
        /// Puts left in the high 32 bits and right in the low 32 bits; the (uint) cast stops a
        /// negative right from sign-extending over the high half. E.g. MakeLong(3, -1) = 3·2^32 +
        /// 4294967295 = 17179869183.
        /// </summary>
        public static long MakeLong(int left, int right)
        {

            long result = left;

            // Shift the high 32-bits.
            result <<= 32;

            // Set the low 32-bits.

            result |= (uint)right;
            return result;
        }
        /// <summary>
        /// Enter all parentpath infor here - to a var
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static long UpdateDataTable(SPObjectInfo obj)
        {
            // Gives each object its 64-bit ID, with the site collection ID in the high half and
            // the URL checksum in the low half. It also sets CurrentID and nDepth (parent depth
            // plus one) on obj and queues a six-value parent-path row.
            long nCurrentId = 0;

            // Copies the URL into unmanaged UTF-16 memory for the native call; ObjectUrl must not
            // be null, since its Length is read next.
            IntPtr ptr = Marshal.StringToHGlobalUni(obj.ObjectUrl);
            uint Checksum = CalculateChecksum(ptr, obj.ObjectUrl.Length);
            // Freed right after the call, so each object's copy is released.
            Marshal.FreeHGlobal(ptr);
            nCurrentId = MakeLong(obj.SiteCollectionID, (int)Checksum);

            obj.CurrentID = nCurrentId;
            obj.nDepth = obj.nParentDepth + 1;

            object[] objData = new object[]{
                        nCurrentId,
                        Convert.ToInt32(strScanID),
                        (int)Checksum ,
                        obj.ObjectUrl.Length ,
                        obj.ObjectUrl,
                        m_currDateTime
                };
            CreateDataTable(ref objParentPathTable, objData);

            // At 10000 rows the table is sent with a six-column count; if that fails, the same
            // rows go to the SQLite table of the same name, and the rows are cleared either way.
            if (objParentPathTable.Rows.Count >= 10000)
            {
                bool b_Success = ObjSqlDB.UpdateObjectDetails(objParentPathTable, 6, "tblParentPathSP");
                if (!b_Success)
                    WriteObjectDetailsToLocalDB(objParentPathTable, "tblParentPathSP");

                objParentPathTable.Rows.Clear();
            }
            return nCurrentId;
        }
        #region local db

        /// <summary>
        /// Maps ObjectType to a label and a size code: 0 for site collection, web and site, 1 for
        /// list, 2 for library, 3 for folder, and the byte size for files. It then resolves the
        /// permission ID and queues the row. If queuing fails, it writes an All_Records row to
        /// SQLite. The nCurrentId argument reaches only that fallback row; the bulk row uses
        /// Object.CurrentID.
        /// </summary>
        public static void InsertObjectSP(SPObjectInfo Object, long nCurrentId)
        {

            string url = Object.ObjectUrl;
            int nPermID = -1;
            // Every type except files is queued as a folder row (type 1).
            int ntype = 1;
            string strType = "";
            int nSize = 0;
            switch (Object.ObjectType)
            {
                case SPSecurableObjectTypes.SiteCollection:
                    strType = "SiteCollection"; nSize = 0; break;
                case SPSecurableObjectTypes.Web: strType = "Web"; nSize = 0; break;
                case SPSecurableObjectTypes.Site: strType = "Site"; nSize = 0; break;
                case SPSecurableObjectTypes.List: strType = "List"; nSize = 1; break;
                case SPSecurableObjectTypes.Library: strType = "Library"; nSize = 2; break;
                case SPSecurableObjectTypes.Folder: strType = "Folder"; nSize = 3; break;
                case SPSecurableObjectTypes.Document: strType = "File"; break;
                case SPSecurableObjectTypes.Item: strType = "File"; break;
            }

            string sItemName = Object.ObjectName;
            string strFileOwnerDisplayName = "";

            bool bEveryone = false;
            bool bInheritence = false;
            DateTime dtLastMod = Object.LastModified;

            int nOwnerID = 0;
            int nDepth = Object.nDepth;

            bInheritence = Object.HasUniquePermissions;
            string parsedPerm = Object.PermInfo;
            // Stripping the final '#' stops ParsePermWithID from splitting off an empty last
            // entry, which would throw on index [1].
            parsedPerm = ReplaceLastOccurrence(parsedPerm, "#", "");

            // With no permission text left, the object's pre-assigned nPermId is used instead.
            if (!string.IsNullOrEmpty(parsedPerm))
            {
                nPermID = GePermID(ParsePermWithID(parsedPerm));
            }
            else
                nPermID = Object.nPermId;

            //nPermID is R_A_ID

            if (String.Equals(strType, "File", StringComparison.OrdinalIgnoreCase))
            {
                // It should be unique int a library

                ntype = 0;
                nCurrentId = 0;
                // Convert.ToInt32 throws OverflowException for sizes above Int32.MaxValue, and
                // nothing here catches it.
                nSize = Convert.ToInt32(Object.ObjectSize);
            }

            // nPermID fills both the inherited-ID and permission-string-ID parameters; bEveryone
            // and nOwnerID are always false and 0 here.
            if (PrepareBulkInsertion(Object.SiteCollectionID,
            Object.ParentID, sItemName, url,
                                                  Convert.ToInt32(strScanID), ntype, bEveryone, bInheritence, nOwnerID,
                                                  nPermID,
                                                  nSize,
                                                  nPermID,
                                                  nDepth,
                                                  Object.CurrentID, dtLastMod))
            {
                m_bPreserveLocalDb = true;

                string sSiteColId = "";
                // If the site collection ID is not listed, sSiteColId becomes null;
                // UpdateStringBeforeInsertion then returns null, which concatenates as an empty
                // string.
                SiteColList.TryGetValue(Object.SiteCollectionID, out sSiteColId);
                //Write data To Db - when bulk insertion has failed
                string strValue;
                // Builds the SQL values list; text values are quoted with their quotes doubled,
                // while nSize and nDepth go in unquoted.
                strValue = "'";
                strValue = strValue + UpdateStringBeforeInsertion(sItemName) + "' , '";
                strValue = strValue + ntype.ToString() + "' , '";
                // Dates use the sortable ISO-like pattern, e.g. 2000-01-02T03:04:05.
                strValue = strValue + m_currDateTime.ToString("yyyy-MM-ddTHH:mm:ss") + "' , '";
                strValue = strValue + dtLastMod.ToString("yyyy-MM-ddTHH:mm:ss") + "' , '";
                if (bEveryone)
                {
                    strValue = strValue + "true' , '";
                }
                else
                {
                    strValue = strValue + "false' , '";
                }
                if (bInheritence)
                {
                    strValue = strValue + "true' , '";
                }
                else
                {
                    strValue = strValue + "false' , '";
                }
                strValue = strValue + UpdateStringBeforeInsertion(sSiteColId) + "' , '";
                strValue = strValue + UpdateStringBeforeInsertion(strFileOwnerDisplayName) + "' , '";
                strValue = strValue + UpdateStringBeforeInsertion(parsedPerm) + " ' , '";
                strValue = strValue + "-1' , '";
                strValue = strValue + strScanID + "' , ";
                strValue = strValue + nSize.ToString() + " , '";
                strValue = strValue + Object.ParentID.ToString() + "' , '";
                strValue = strValue + nCurrentId.ToString() + "' , '";
                strValue = strValue + " ' , '";
                strValue = strValue + " ' , '";
                strValue = strValue + " ' , ";
                strValue = strValue + nDepth.ToString();
                strValue = strValue + ", 0";
                m_objSqlitedb.InsertIntoDb("All_Records", strValue);
            }

        }

        /// <summary>
        /// Updates "#Insert value for not null columns".
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        internal static string UpdateStringBeforeInsertion(string str)
        {
            // Trims and doubles single quotes for SQL literals, e.g. " it's " becomes "it''s". On
            // null, Trim throws, the catch swallows it, and null is returned.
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
        /// Writes each row as iType followed by columns 1 through 20; column 0 is skipped. Each
        /// value sits inside quotes with a trailing space, and columns 2 and 7 are formatted as
        /// dates. Only column 5 has its quotes doubled.
        /// </summary>
        public static void WriteDatatoLocalDB(DataTable objDatatable, int iType)
        {
            m_bPreserveLocalDb = true;
            string strSiteScanID = iType.ToString();


            // An exception ends the loop silently, so rows before the failing one stay written and
            // later rows are dropped.
            try
            {
                string strValue;
                foreach (DataRow dr in objDatatable.Rows)
                {
                    strValue = "'" + strSiteScanID + " ' , '";
                    string strConValue = dr[1].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = Convert.ToDateTime(dr[2]).ToString("yyyy-MM-ddTHH:mm:ss");
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[3].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[4].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[5].ToString().Replace("'", "''");
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[6].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = Convert.ToDateTime(dr[7]).ToString("yyyy-MM-ddTHH:mm:ss");
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[8].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[9].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[10].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[11].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[12].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[13].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[14].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[15].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[16].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[17].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[18].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[19].ToString();
                    strValue = strValue + strConValue + " ' , '";
                    strConValue = dr[20].ToString();
                    strValue = strValue + strConValue + " ' ";
                    m_objSqlitedb.InsertIntoDb("BULK_RECORD", strValue);
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Writes each row's values in column order, each in quotes with a trailing space inside
        /// the closing quote; DateTime values are formatted and other values have their quotes
        /// doubled.
        /// </summary>
        public static void WriteObjectDetailsToLocalDB(DataTable objDataTable, string strTableName)
        {
            m_bPreserveLocalDb = true;

            try
            {
                string strValue = "";
                string strConValue;

                foreach (DataRow dr in objDataTable.Rows)
                {
                    strValue = "";

                    foreach (var item in dr.ItemArray)
                    {
                        if (item.GetType().Equals(typeof(DateTime)))
                        {
                            strConValue = Convert.ToDateTime(item).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        else
                        {
                            strConValue = item.ToString().Replace("'", "''");
                        }
                        strValue = strValue + "'" + strConValue + " ',";
                    }

                    // Removes the comma left after the last value.
                    strValue = strValue.TrimEnd(',');
                    m_objSqlitedb.InsertIntoDb(strTableName, strValue);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
