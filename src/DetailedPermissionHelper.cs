/*
 * Walks a SharePoint site collection through client contexts and hands each web, list, folder and
 * document, with its permission text, to Globals. IsValidSite has to run first, since it stores
 * the credentials that GetContext puts on every later context. GetStructure loads the root web
 * with the site's role definitions, users and groups, records them through sqldb when bUpdateDB is
 * set, then queues the root web and keeps taking the first queued entry until
 * Globals.strObjectList is empty. ProcessObject finds an entry's children through the client
 * object kept for it in m_ClientObjects; webs, lists and folders go back into the queue, while
 * documents are only inserted.
 */
using Microsoft.SharePoint.Client;
using SharePointPerm.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Net;

namespace SharePointPerm
{
    /// <summary>
    /// Scans a SharePoint Online site collection through the client object model
    /// </summary>
    public class DetailedPermissionHelper
    {
        #region Members
        /// <summary>
        /// When true, GetStructure records the site collection, its role definitions, users and
        /// groups through sqldb before the walk, so sqldb must be set first.
        /// </summary>
        public bool bUpdateDB = false;
        public CSqlDataBase sqldb;
        /// <summary>
        /// Set by IsValidSite; until then GetContext hands out contexts with null credentials.
        /// </summary>
        private ICredentials m_objCredentials;
        /// <summary>
        /// Holds the Web, List or Folder behind each queued object until ProcessObject takes it;
        /// AddObject adds the entry and ProcessObject removes it.
        /// </summary>
        private Dictionary<SPSecurableObject, ClientObject> m_ClientObjects = new Dictionary<SPSecurableObject, ClientObject>();
        #endregion

        #region public_methods
        /// <summary>
        /// opens the site with the given credentials and keeps them for the calls that follow
        /// </summary>
        public bool IsValidSite(string siteUrl, ref Exception outEx, SPCredentials creds)
        {
            // outEx is written only on failure; on success the caller's value is left as it was.
            bool bRet = true;
            try
            {
                // The credentials are kept before the site is tried, so they stay set even when
                // the query below fails.
                m_objCredentials = CredentialHelper.GetCredentials(creds);
                using (ClientContext ctx = GetContext(siteUrl))
                {
                    ctx.Load(ctx.Web);
                    ctx.ExecuteQuery();
                }
            }
            catch (Exception ex)
            {
                outEx = ex;
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// whether the signed-in user is a site collection administrator
        /// </summary>
        public bool IsUserAdmin(string siteUrl, ref Exception outEx)
        {
            // Any failure gives false and hands the exception back in outEx.
            bool bRet = false;
            try
            {
                using (ClientContext ctx = GetContext(siteUrl))
                {
                    User objUser = ctx.Web.CurrentUser;
                    ctx.Load(objUser);
                    ctx.ExecuteQuery();
                    bRet = objUser.IsSiteAdmin;
                }
            }
            catch (Exception ex)
            {
                outEx = ex;
            }
            return bRet;
        }

        /// <summary>
        /// Gets the site collection's webs, lists, folders and files with their permissions and hands them to Globals
        /// </summary>
        public void GetStructure(string siteUrl, BackgroundWorker worker)
        {
            using (ClientContext ctx = GetContext(siteUrl))
            {
                Web objRootWeb = ctx.Web;
                ctx.Load(objRootWeb);
                // The web, its role definitions, users and groups all come back in the single
                // ExecuteQuery below.
                ctx.Load(objRootWeb.RoleDefinitions);
                ctx.Load(objRootWeb.SiteUsers);
                ctx.Load(objRootWeb.SiteGroups);
                ctx.ExecuteQuery();

                if (bUpdateDB)
                {
                    RecordSiteCollection(objRootWeb);
                }
                // The root web's parent is a fresh object with empty PermInfo, so a root web
                // without unique permissions gets "" as its permission text.
                AddObject(new SPSecurableObject { PermInfo = "" }, objRootWeb, objRootWeb, SPSecurableObjectTypes.Web, objRootWeb.Title, objRootWeb.Url, objRootWeb.LastItemModifiedDate, worker);

                // ProcessObject adds children while its entry is still listed, and the entry is
                // removed only afterwards, so the loop ends once processing adds nothing new.
                while (Globals.strObjectList.Count > 0)
                {
                    SPSecurableObject item1 = Globals.strObjectList.First();
                    ProcessObject(ctx, item1, worker);
                    Globals.strObjectList.Remove(item1);
                }
            }
        }
        #endregion

        #region private_methods
        private ClientContext GetContext(string siteUrl)
        {
            ClientContext ctx = new ClientContext(siteUrl);
            ctx.Credentials = m_objCredentials;
            return ctx;
        }

        /// <summary>
        /// Records the site collection, its role definitions and its users and groups
        /// </summary>
        private void RecordSiteCollection(Web objRootWeb)
        {
            // Convert.ToInt32 gives 0 for a null scan id and throws on text that is not a number.
            int nScanId = Convert.ToInt32(Globals.strScanID);
            int id = -1;
            sqldb.ExecuteAndRetrieveId(ref id, "EXECUTE [dbo].[sp_GetSiteCollectionIDSP] @SCAN_ID, @SPNAME, @TYPE",
                new SqlParameter("@SCAN_ID", nScanId), new SqlParameter("@SPNAME", objRootWeb.Url), new SqlParameter("@TYPE", 1));
            // When the procedure leaves id at -1, the local counter supplies it and then grows by
            // one: a counter at 5 gives id 5 and moves to 6.
            if (id == -1)
            {
                id = Globals.nSiteCollIdLocal++;
            }
            // NewObject copies this into every object made afterwards, so it has to be set before
            // the root web is added.
            Globals.SiteCollectionID = id;
            Globals.SiteColList[id] = objRootWeb.Url;

            foreach (RoleDefinition objRoleDef in objRootWeb.RoleDefinitions)
            {
                id = -1;
                sqldb.ExecuteAndRetrieveId(ref id, "EXECUTE [dbo].[sp_GetRoleDefIDSP] @ID, @NAME, @BASEPERMISSIONS, @TYPE, @SCAN_ID",
                    new SqlParameter("@ID", objRoleDef.Id.ToString()), new SqlParameter("@NAME", objRoleDef.Name),
                    new SqlParameter("@BASEPERMISSIONS", objRoleDef.BasePermissions), new SqlParameter("@TYPE", objRoleDef.RoleTypeKind),
                    new SqlParameter("@SCAN_ID", nScanId));
                // When two role definitions share a name, the id first kept for that name stays;
                // the same holds for users and groups in AddUserGroup.
                if (!Globals.RoleDefList.ContainsKey(objRoleDef.Name))
                {
                    Globals.RoleDefList.Add(objRoleDef.Name, id);
                }
            }

            foreach (User objUser in objRootWeb.SiteUsers)
            {
                // Users go in with type 0 and no members; groups go in with type 1 and each
                // member's title followed by ";", as "Ann;Bob;".
                AddUserGroup(objUser.Title, 0, "", nScanId);
            }
            foreach (Group objGroup in objRootWeb.SiteGroups)
            {
                string strMembers = "";
                foreach (User objUser in objGroup.Users)
                {
                    strMembers = strMembers + objUser.Title + ";";
                }
                AddUserGroup(objGroup.Title, 1, strMembers, nScanId);
            }
        }

        private void AddUserGroup(string strName, int nIsGroup, string strMembers, int nScanId)
        {
            int id = -1;
            // SID and MemberOf are sent as a single space.
            sqldb.ExecuteAndRetrieveId(ref id, "EXECUTE [dbo].[sp_GetUserGroupSPIDSP] @SCAN_TIME, @NAME, @TYPE, @SID, @Member, @MemberOf, @SCAN_ID",
                new SqlParameter("@SCAN_TIME", Globals.strScanTime), new SqlParameter("@NAME", strName), new SqlParameter("@TYPE", nIsGroup),
                new SqlParameter("@SID", " "), new SqlParameter("@Member", strMembers), new SqlParameter("@MemberOf", " "), new SqlParameter("@SCAN_ID", nScanId));
            if (!Globals.UserList.ContainsKey(strName))
            {
                Globals.UserList.Add(strName, id);
            }
        }

        /// <summary>
        /// Finds the webs and lists of a web, or the folders and files of a list or folder
        /// </summary>
        private void ProcessObject(ClientContext ctx, SPSecurableObject Object, BackgroundWorker worker)
        {
            // The object must have come through AddObject, or the lookup throws
            // KeyNotFoundException; removing it leaves the map holding only entries not yet
            // processed.
            ClientObject objClient = m_ClientObjects[Object];
            m_ClientObjects.Remove(Object);
            Folder objFolder;
            switch (Object.ObjectType)
            {
                // A web queues its subwebs and its lists that are not hidden, then returns, so the
                // folder code below serves only lists, libraries and folders.
                case SPSecurableObjectTypes.Web:
                    Web objWeb = (Web)objClient;
                    ctx.Load(objWeb.Webs);
                    ctx.Load(objWeb.Lists);
                    ctx.ExecuteQuery();
                    foreach (Web objSubWeb in objWeb.Webs)
                    {
                        AddObject(Object, objSubWeb, objSubWeb, SPSecurableObjectTypes.Web, objSubWeb.Title, objSubWeb.Url, objSubWeb.LastItemModifiedDate, worker);
                    }
                    foreach (List objList in objWeb.Lists)
                    {
                        if (objList.Hidden)
                        {
                            continue;
                        }
                        // The list's address is the web's URL plus the part of its root folder's
                        // path after the web's path: web path "/sites/a/sub" (12 characters) and
                        // root folder "/sites/a/sub/Shared Documents" add "/Shared Documents"; a
                        // root web at "/" trims to "" and adds the whole path.
                        string strListUrl = objWeb.Url.TrimEnd('/') + objList.RootFolder.ServerRelativeUrl.Substring(objWeb.ServerRelativeUrl.TrimEnd('/').Length);
                        // Document libraries become Library, and every other base type becomes
                        // List.
                        SPSecurableObjectTypes nType = objList.BaseType == BaseType.DocumentLibrary ? SPSecurableObjectTypes.Library : SPSecurableObjectTypes.List;
                        AddObject(Object, objList, objList, nType, objList.Title, strListUrl, objList.LastItemModifiedDate, worker);
                    }
                    return;
                case SPSecurableObjectTypes.List:
                case SPSecurableObjectTypes.Library:
                    // A list is walked through its root folder, while a queued folder is its own
                    // client object.
                    objFolder = ((List)objClient).RootFolder;
                    break;
                default:
                    objFolder = (Folder)objClient;
                    break;
            }

            ctx.Load(objFolder.Folders);
            ctx.Load(objFolder.Files);
            ctx.ExecuteQuery();
            foreach (Folder objSubFolder in objFolder.Folders)
            {
                // A folder takes its permissions from its list item, and its URL is its parent's
                // URL plus "/" and its name.
                AddObject(Object, objSubFolder, objSubFolder.ListItemAllFields, SPSecurableObjectTypes.Folder, objSubFolder.Name, Object.ObjectUrl + "/" + objSubFolder.Name, objSubFolder.TimeLastModified, worker);
            }
            foreach (File objFile in objFolder.Files)
            {
                // Documents are not queued and get no id from Globals.UpdateDataTable, so they are
                // inserted with 0.
                SPSecurableObject objSec = NewObject(Object, objFile.ListItemAllFields, SPSecurableObjectTypes.Document, objFile.Name, Object.ObjectUrl + "/" + objFile.Name, objFile.TimeLastModified);
                objSec.ObjectSize = objFile.Length;
                Globals.InsertObjectSP(objSec, 0);
                worker.ReportProgress(UpdateType.StatusUpdateOnly, objSec.ObjectUrl);
            }
        }

        /// <summary>
        /// Records a web, list or folder and queues it
        /// </summary>
        private void AddObject(SPSecurableObject objParent, ClientObject objClient, SecurableObject objSecurable, SPSecurableObjectTypes nType, string strName, string strUrl, DateTime dtModified, BackgroundWorker worker)
        {
            SPSecurableObject objSec = NewObject(objParent, objSecurable, nType, strName, strUrl, dtModified);
            // The id from UpdateDataTable goes with the object into InsertObjectSP before the
            // object is queued.
            long nCurrentId = Globals.UpdateDataTable(objSec);
            Globals.InsertObjectSP(objSec, nCurrentId);
            // Dictionary.Add throws ArgumentException when the same object is added twice.
            m_ClientObjects.Add(objSec, objClient);
            Globals.strObjectList.Add(objSec);
            worker.ReportProgress(UpdateType.StatusUpdateOnly, objSec.ObjectUrl);
        }

        private SPSecurableObject NewObject(SPSecurableObject objParent, SecurableObject objSecurable, SPSecurableObjectTypes nType, string strName, string strUrl, DateTime dtModified)
        {
            SPSecurableObject objSec = new SPSecurableObject();
            objSec.ObjectType = nType;
            objSec.ObjectName = strName;
            objSec.ObjectUrl = strUrl;
            objSec.LastModified = dtModified;
            objSec.HasUniquePermissions = objSecurable.HasUniqueRoleAssignments;
            objSec.SiteCollectionID = Globals.SiteCollectionID;
            objSec.ParentID = objParent.CurrentID;
            objSec.nParentDepth = objParent.nDepth;
            objSec.nDepth = objParent.nDepth + 1;
            // An object without unique permissions inherits its parent's text unchanged; one with
            // unique permissions gets a new text built from its own assignments.
            objSec.PermInfo = objParent.PermInfo;
            if (objSec.HasUniquePermissions)
            {
                objSec.PermInfo = "";
                // Each assignment adds "member, " then each role name with ";" and a closing "#":
                // Bob with Read and Contribute, then Owners with Full Control, gives "Bob,
                // Read;Contribute;#Owners, Full Control;#".
                foreach (RoleAssignment objRoleAssignment in objSecurable.RoleAssignments)
                {
                    objSec.PermInfo = objSec.PermInfo + objRoleAssignment.Member.Title + ", ";
                    foreach (RoleDefinition objRoleDef in objRoleAssignment.RoleDefinitionBindings)
                    {
                        objSec.PermInfo = objSec.PermInfo + objRoleDef.Name + ";";
                    }
                    objSec.PermInfo = objSec.PermInfo + "#";
                }
            }
            return objSec;
        }
        #endregion
    }
}
