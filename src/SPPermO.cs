/*
 * Checks that a SharePoint site URL is valid and that the user is an admin there, then walks the
 * site collection and writes the collected rows to the database. If a bulk write fails, the rows
 * go to a local store instead. RunScanAndUpdateDB does this on the calling thread with database
 * updates turned on. RunScan runs the same checks, then gives the walk to a background worker, and
 * SPScanEndEvent marks the end. Both paths share CurrentUserCredentials and the detailperm helper,
 * which must be set before ProcessSiteCollection runs. Scanned rows are held in static tables on
 * Globals and emptied after each flush.
 */
using Microsoft.SharePoint.Client;
using System;
using System.ComponentModel;
using System.Linq;
using Client = Microsoft.SharePoint.Client;
using System.Text.RegularExpressions;
using System.Security;

namespace SharePointPerm
{
    public enum ChildLoadDepth
    {
        None,
        First,
        All
    };

    /// <summary>
    /// Each value is a distinct power of two, so rights can be OR-ed together and tested bit by
    /// bit; for example FullAccess | DeleteItem is 9.
    /// </summary>
    [Flags]
    public enum PermCount
    {
        FullAccess = 1,
        ReadPermission = 2,
        changeOwner = 4,
        DeleteItem = 8,
        ChangePermission = 16,
        SendAs = 32,
        sendbehalf = 64
    };
    public enum PrincipalType
    {
        User,
        Group
    }
    public enum SPSecurableObjectTypes
    {
        SiteCollection, Site, Web, List, Library, Folder, Item, Document
    }

    public struct UpdateType
    {
        public const int StatusUpdateOnly = -1;
    }
    /// <summary>
    /// The handler receives the scanner itself, so it can read results such as GetfilePath from
    /// that object.
    /// </summary>
    public delegate void SPScanEnd(SPPermO spScan);

    public class SPPermO
    {
        #region Member Variables
        /// <summary>
        /// Set by RunScanAndUpdateDB and copied into detailperm by ProcessSiteCollection; RunScan
        /// never sets it, so it stays null until RunScanAndUpdateDB has run.
        /// </summary>
        private CSqlDataBase sqldb;
        /// <summary>
        /// Replaced by each RunScan or RunScanAndUpdateDB call. ProcessSiteCollection dereferences
        /// it, so one of those calls must come first.
        /// </summary>
        private DetailedPermissionHelper detailperm;
        /// <summary>
        /// RunScan never resets this, so once RunScanAndUpdateDB has set it to true, later RunScan
        /// calls also pass true to the helper.
        /// </summary>
        public bool bUpdateDB = false;
        /// <summary>
        /// Holds the target site and login for the current scan. The background worker reads Site
        /// from it when DoWork runs, not when RunScan is called.
        /// </summary>
        private SPCredentials CurrentUserCredentials = new SPCredentials();
        /// <summary>
        /// Cancellation is off, so CancelAsync would throw and a started scan runs to its end.
        /// Calling RunWorkerAsync again while the worker is busy throws InvalidOperationException.
        /// </summary>
        private BackgroundWorker bgwSiteDataWorker = new BackgroundWorker
                                                     {
                                                         WorkerReportsProgress = true,
                                                         WorkerSupportsCancellation = false
                                                     };
        /// <summary>
        /// Public so callers can start it. Its DoWork builds the report name and raises
        /// SPScanEndEvent on the worker thread.
        /// </summary>
        public BackgroundWorker bgwSaveDataWork;
        public event SPScanEnd SPScanEndEvent;

        public delegate void ScanCompleted(string strPath);

        #endregion

        #region Ctor Dtor

        /// <summary>
        /// Ctor
        /// </summary>
        public SPPermO()
        {
            // Handlers are attached only here, so each worker can be started again after it
            // completes without rewiring.
            bgwSiteDataWorker.DoWork += new DoWorkEventHandler(bgwSiteDataWorker_DoWork);
            bgwSiteDataWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwSiteDataWorker_RunWorkerCompleted);
            bgwSiteDataWorker.ProgressChanged += new ProgressChangedEventHandler(bgwSiteDataWorker_ProgressChanged);

            bgwSaveDataWork = new BackgroundWorker();
            bgwSaveDataWork.DoWork += new DoWorkEventHandler(bgwSaveDataWork_DoWork);
            bgwSaveDataWork.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwSaveDataWork_RunWorkerCompleted);
        }
        #endregion

        #region Public Member Functions

        /// <summary>
        /// run scan synchronously and update the database
        /// </summary>
        /// <param name="spCred"></param>
        /// <param name="sql"></param>
        /// <param name="strErr"></param>
        /// <returns></returns>
        public bool RunScanAndUpdateDB(SPCredentials spCred, CSqlDataBase sql, ref string strErr)
        {
            // bRet starts true and each failed check sets it to false; the scan and flush below
            // run only if it is still true.
            bool bRet = true;
            // A new object is built, so later changes to the caller's spCred do not alter the scan
            // target.
            CurrentUserCredentials = new SPCredentials { Site = spCred.Site, UserName = spCred.UserName, Password = spCred.Password };
            Exception outEx = null;
            DetailedPermissionHelper detailedperm = new DetailedPermissionHelper();
            
            bool status = detailedperm.IsValidSite(spCred.Site, ref outEx, CurrentUserCredentials);
            if (status)
            {
                // Cleared so an exception left over from the site check is not reported as the
                // cause of the admin-check failure.
                outEx = null;
                bool bAdmin = detailedperm.IsUserAdmin(spCred.Site, ref outEx);
                if (!bAdmin)
                {
                    // No separator is added, so the text reads "Access is denied.ERROR: " followed
                    // by the message.
                    strErr = "Access is denied.";
                    if (outEx != null)
                    {
                        strErr += "ERROR: " + outEx.Message;
                    }
                    bRet = false;
                }
            }
            else
            {
                if (outEx != null)
                {
                    strErr = outEx.Message;
                }

                bRet = false;
            }

            // These are assigned even when validation failed, so the helper and database stay set
            // for later calls.
            sqldb = sql;
            detailperm = detailedperm;
            bUpdateDB = true;

            if (bRet)
            {
                ProcessSiteCollection(CurrentUserCredentials.Site);
                // Parent paths are flushed first, with 6 and the table name passed unchanged to
                // UpdateObjectDetails. If that write fails, the rows go to the local store. The
                // table is cleared either way, so the next scan starts empty.
                if (Globals.objParentPathTable.Rows.Count > 0)
                {
                    bool bRes = Globals.ObjSqlDB.UpdateObjectDetails(Globals.objParentPathTable, 6, "tblParentPathSP");
                    if (!bRes)
                    {
                        Globals.WriteObjectDetailsToLocalDB(Globals.objParentPathTable, "tblParentPathSP");
                    }
                    Globals.objParentPathTable.Rows.Clear();
                }

                if ((Globals.m_objFolderTable.Rows.Count + Globals.m_objFileTable.Rows.Count) > 0)
                {
                    bool bFileDataDumpStatus = false;
                    bool bFolderDataDumpStatus = false;
                    // One bulk call writes both tables and reports success for each one. Only a
                    // table that failed is copied locally, with 0 marking folders and 1 marking
                    // files.
                    Globals.ObjSqlDB.SQLBulkInsertion(Globals.m_objFolderTable, Globals.m_objFileTable, ref bFileDataDumpStatus, ref bFolderDataDumpStatus);
                    if (!bFolderDataDumpStatus)
                    {
                        Globals.WriteDatatoLocalDB(Globals.m_objFolderTable, 0);
                    }
                    if (!bFileDataDumpStatus)
                    {
                        Globals.WriteDatatoLocalDB(Globals.m_objFileTable, 1);
                    }
                    Globals.m_objFolderTable.Rows.Clear();
                    Globals.m_objFileTable.Rows.Clear();
                }
            }
            return bRet;
        }

        /// <summary>
        /// run scan silently
        /// </summary>
        /// <param name="siteUrl"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="strErr"></param>
        /// <returns></returns>
        public bool RunScan(string siteUrl, string username, string password, ref string strErr)
        {
            bool bRet = true;

            // An empty or null URL returns false at once and leaves strErr unchanged.
            if (string.IsNullOrEmpty(siteUrl))
            {
                return false;
            }

            CurrentUserCredentials = new SPCredentials { Site = siteUrl, UserName = username, Password = password };
            Exception outEx = null;
            DetailedPermissionHelper detailedperm = new DetailedPermissionHelper();
            
            bool status = detailedperm.IsValidSite(siteUrl, ref outEx, CurrentUserCredentials);
            if (status)
            {
                outEx = null;
                bool bAdmin = detailedperm.IsUserAdmin(siteUrl, ref outEx);
                if (!bAdmin)
                {
                    strErr = "Access is denied.";
                    if (outEx != null)
                    {
                        strErr += "\r\nERROR: " + outEx.Message;
                    }
                    bRet = false;
                }
            }
            else
            {
                // Unlike RunScanAndUpdateDB, this path names the URL and puts the exception text
                // on a new line.
                strErr = "No valid site found at " + siteUrl;
                if (outEx != null)
                {
                    strErr += "\r\nERROR: " + outEx.Message;
                }
                bRet = false;
            }

            // sqldb and bUpdateDB are left as they are, so the helper gets whatever an earlier
            // RunScanAndUpdateDB set, or null and false on a new object.
            detailperm = detailedperm;

            if (bRet)
            {
                // Returns true as soon as the worker is queued. The scan and flush happen on the
                // worker, and SPScanEndEvent signals that they are done.
                bgwSiteDataWorker.RunWorkerAsync();
            }

            return bRet;
        }
        #endregion

        /// <summary>
        /// Same scan and flush as the synchronous path, but run on a thread-pool thread.
        /// ProcessSiteCollection catches its own exceptions, but the Globals writes below do not.
        /// </summary>
        private void bgwSiteDataWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessSiteCollection(CurrentUserCredentials.Site);
            if (Globals.objParentPathTable.Rows.Count > 0)
            {
                bool bRes = Globals.ObjSqlDB.UpdateObjectDetails(Globals.objParentPathTable, 6, "tblParentPathSP");
                if (!bRes)
                {
                    Globals.WriteObjectDetailsToLocalDB(Globals.objParentPathTable, "tblParentPathSP");
                }
                Globals.objParentPathTable.Rows.Clear();
            }

            if ((Globals.m_objFolderTable.Rows.Count + Globals.m_objFileTable.Rows.Count) > 0)
            {
                bool bFileDataDumpStatus = false;
                bool bFolderDataDumpStatus = false;
                Globals.ObjSqlDB.SQLBulkInsertion(Globals.m_objFolderTable, Globals.m_objFileTable, ref bFileDataDumpStatus, ref bFolderDataDumpStatus);
                if (!bFolderDataDumpStatus)
                {
                    Globals.WriteDatatoLocalDB(Globals.m_objFolderTable, 0);
                }
                if (!bFileDataDumpStatus)
                {
                    Globals.WriteDatatoLocalDB(Globals.m_objFileTable, 1);
                }
                Globals.m_objFolderTable.Rows.Clear();
                Globals.m_objFileTable.Rows.Clear();
            }
        }

        /// <summary>
        /// When the worker was started from a thread with a synchronization context, such as a UI
        /// thread, this runs on that thread. Subscribers are called only if any are attached.
        /// </summary>
        private void bgwSiteDataWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (SPScanEndEvent != null)
            {
                SPScanEndEvent(this);
            }
        }
        /// <summary>
        /// SaveReport only computes a file name. The event is raised here on the worker thread,
        /// before RunWorkerCompleted.
        /// </summary>
        private void bgwSaveDataWork_DoWork(object sender, DoWorkEventArgs e)
        {
            SaveReport();
            if (SPScanEndEvent != null)
            {
                SPScanEndEvent(this);
            }
        }
        private void bgwSaveDataWork_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }
        private void bgwSiteDataWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        #region Site and Structure collection private routines

        /// <summary>
        /// Start Getting all site collection data(including SPWeb,List,Folder,Item etc and their permissions) and push it to the database
        /// </summary>
        private void ProcessSiteCollection(string siteUrl)
        {
            try
            {
                // Copied into the helper right before GetStructure, so the walk sees the settings
                // of the current call.
                detailperm.bUpdateDB = bUpdateDB;
                detailperm.sqldb = sqldb;
                // The worker is passed even on the synchronous path, where it has not been
                // started.
                detailperm.GetStructure(siteUrl, bgwSiteDataWorker);
            }
            catch (Exception ex)
            {
                // Errors are logged and appended to Globals.strErrMsg instead of being thrown. The
                // Contains check skips a message that is already present, so repeated failures are
                // not duplicated. Messages are joined with no separator.
                CSqlDataBase.WriteErrorLog("ProcessSiteCollection: " + ex.Message);
                if( !Globals.strErrMsg.Contains(ex.Message))
                    Globals.strErrMsg += ex.Message;
            }
        }
        #endregion

        private void SaveReport()
        {
            string siteUrlSnippet = CurrentUserCredentials.Site;
            siteUrlSnippet = siteUrlSnippet.Replace("http", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace(":", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace("\\", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace("www", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace(".", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace("/", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace("?", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace("*", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace("\"", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace("'", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace("<", string.Empty);
            siteUrlSnippet = siteUrlSnippet.Replace(">", string.Empty);
            // The placeholders are reordered to site-yearmonthday-hourminutesecondmillisecond.spr
            // with no zero padding, so month 3 and day 5 appear as 35 after the year. Each part
            // reads DateTime.Now separately.
            string strFileName = String.Format("{0}-{3}{2}{1}-{4}{5}{6}{7}{8}", siteUrlSnippet, System.DateTime.Now.Day,
                                               System.DateTime.Now.Month, System.DateTime.Now.Year, System.DateTime.Now.Hour,
                                               System.DateTime.Now.Minute, System.DateTime.Now.Second, System.DateTime.Now.Millisecond, ".spr");

            if (!string.IsNullOrEmpty(strFileName))
            {
                // Only the name is stored and no file is written here. GetfilePath returns an
                // empty string until SaveReport has run.
                m_sFilePath = strFileName;
            }
        }
        private string m_sFilePath = string.Empty;
        public string GetfilePath()
        {
            return m_sFilePath;
        }
        #region ValidateCredentials
        /// <summary>
        /// to validate credentials
        /// </summary>
        /// <param name="siteUrl"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="strErr"></param>
        /// <returns></returns>
        public bool ValidateCredentials(string siteUrl, string username, string password, ref string strErr)
        {
            bool bRet = true;
            strErr = "";

            try
            {
                {
                    // The credentials carry no Site; the URL is passed to IsValidSite separately.
                    SPCredentials currentUserCredentials = new SPCredentials { UserName = username, Password = password };
                    Exception outEx = null;
                    DetailedPermissionHelper detailedperm = new DetailedPermissionHelper();
                    bool status = detailedperm.IsValidSite(siteUrl, ref outEx, currentUserCredentials);
                    if (!status)
                    {
                        strErr = "No valid credentials " + siteUrl;
                        if (outEx != null)
                        {
                            strErr += "\r\nERROR: " + outEx.Message;
                        }
                        bRet = false;
                    }
                }
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                // A full garbage collection is forced on both the failure path and the normal
                // path.
                GC.Collect();
                bRet = false;
            }

            GC.Collect();
            return bRet;
        }
        #endregion ValidateCredentials ends
    }
}
