// Stand-in for Microsoft.SharePoint.Client.ClientContext, and for the SharePoint Online server behind it: the server
// is the site description file named by the environment setting SHAREPOINT_STANDIN. ExecuteQuery refuses a site that
// the file lacks and a user name that no LoginName of the site matches, as the server would, then fills the context's
// Web, with everything below it, from the file; Load asks for nothing, since that one query brings it all.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        #region Members
        private string m_strUrl;
        private bool m_bExecuted;
        private Dictionary<string, Principal> m_Principals = new Dictionary<string, Principal>();
        private Dictionary<string, RoleDefinition> m_RoleDefinitions = new Dictionary<string, RoleDefinition>();
        #endregion

        public ClientContext(string webFullUrl)
        {
            m_strUrl = webFullUrl.TrimEnd('/');
            Web = new Web();
        }

        public ICredentials Credentials { get; set; }
        public Web Web { get; private set; }

        public void Load<T>(T clientObject) where T : ClientObject
        {
        }

        public void ExecuteQuery()
        {
            // Only the first call reads the site description, and every later call returns at
            // once, while the real ExecuteQuery sends every request loaded since the last one.
            if (m_bExecuted)
                return;

            JsonElement objRoot = JsonSerializer.Deserialize<JsonElement>(System.IO.File.ReadAllText(Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN")));
            // Only a site collection's own URL matches here, so a context opened on a subsite's
            // URL gets the 404; the real ClientContext accepts any web's URL and gives that web as
            // Web.
            JsonElement objSite = Array(objRoot, "Sites").FirstOrDefault(s => string.Equals(Text(s, "Url").TrimEnd('/'), m_strUrl, StringComparison.OrdinalIgnoreCase));
            if (objSite.ValueKind == JsonValueKind.Undefined)
                throw new WebException("The remote server returned an error: (404) Not Found.");

            foreach (JsonElement objUserJson in Array(objSite, "Users"))
            {
                User objUser = new User { Title = Text(objUserJson, "Name"), LoginName = Text(objUserJson, "LoginName") };
                objUser.IsSiteAdmin = objUserJson.TryGetProperty("IsSiteAdmin", out JsonElement objAdmin) && objAdmin.GetBoolean();
                Web.SiteUsers.m_Items.Add(objUser);
                m_Principals[objUser.Title] = objUser;
            }

            string strUserName = Credentials?.GetCredential(new Uri(m_strUrl), "Basic")?.UserName;
            User objCurrentUser = Web.SiteUsers.FirstOrDefault(u => string.Equals(u.LoginName, strUserName, StringComparison.OrdinalIgnoreCase));
            if (objCurrentUser == null)
                throw new WebException("The remote server returned an error: (401) Unauthorized.");

            foreach (JsonElement objGroupJson in Array(objSite, "Groups"))
            {
                Group objGroup = new Group { Title = Text(objGroupJson, "Name") };
                foreach (JsonElement objMember in Array(objGroupJson, "Users"))
                    objGroup.Users.m_Items.Add((User)m_Principals[objMember.GetString()]);
                Web.SiteGroups.m_Items.Add(objGroup);
                m_Principals[objGroup.Title] = objGroup;
            }

            foreach (JsonElement objRoleJson in Array(objSite, "RoleDefinitions"))
            {
                RoleDefinition objRoleDefinition = new RoleDefinition
                {
                    Id = objRoleJson.GetProperty("Id").GetInt32(),
                    Name = Text(objRoleJson, "Name"),
                    BasePermissions = Text(objRoleJson, "BasePermissions"),
                    RoleTypeKind = Text(objRoleJson, "Type")
                };
                Web.RoleDefinitions.m_Items.Add(objRoleDefinition);
                m_RoleDefinitions[objRoleDefinition.Name] = objRoleDefinition;
            }

            Web.CurrentUser.Title = objCurrentUser.Title;
            Web.CurrentUser.LoginName = objCurrentUser.LoginName;
            Web.CurrentUser.IsSiteAdmin = objCurrentUser.IsSiteAdmin;
            FillWeb(Web, objSite.GetProperty("RootWeb"), Text(objSite, "Url"));
            m_bExecuted = true;
        }

        public void Dispose()
        {
        }

        #region Site description
        private void FillWeb(Web objWeb, JsonElement objJson, string strUrl)
        {
            objWeb.Url = strUrl;
            objWeb.ServerRelativeUrl = Uri.UnescapeDataString(new Uri(strUrl).AbsolutePath);
            objWeb.Title = Text(objJson, "Title");
            objWeb.LastItemModifiedDate = Modified(objJson);
            FillSecurable(objWeb, objJson);

            foreach (JsonElement objWebJson in Array(objJson, "Webs"))
            {
                Web objSubWeb = new Web { CurrentUser = Web.CurrentUser, SiteUsers = Web.SiteUsers, SiteGroups = Web.SiteGroups, RoleDefinitions = Web.RoleDefinitions };
                FillWeb(objSubWeb, objWebJson, Text(objWebJson, "Url"));
                objWeb.Webs.m_Items.Add(objSubWeb);
            }

            foreach (JsonElement objListJson in Array(objJson, "Lists"))
            {
                List objList = new List
                {
                    Title = Text(objListJson, "Title"),
                    Hidden = objListJson.TryGetProperty("Hidden", out JsonElement objHidden) && objHidden.GetBoolean(),
                    BaseType = Enum.Parse<BaseType>(Text(objListJson, "BaseType") ?? "GenericList"),
                    LastItemModifiedDate = Modified(objListJson),
                    RootFolder = MakeFolder(objListJson, objWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Text(objListJson, "Url"))
                };
                FillSecurable(objList, objListJson);
                objWeb.Lists.m_Items.Add(objList);
            }
        }

        private Folder MakeFolder(JsonElement objJson, string strServerRelativeUrl)
        {
            Folder objFolder = new Folder
            {
                Name = strServerRelativeUrl.Substring(strServerRelativeUrl.LastIndexOf('/') + 1),
                ServerRelativeUrl = strServerRelativeUrl,
                TimeLastModified = Modified(objJson),
                ListItemAllFields = new ListItem()
            };
            FillSecurable(objFolder.ListItemAllFields, objJson);

            foreach (JsonElement objItemJson in Array(objJson, "Items"))
            {
                if (Text(objItemJson, "Type") == "Folder")
                {
                    objFolder.Folders.m_Items.Add(MakeFolder(objItemJson, strServerRelativeUrl + "/" + Text(objItemJson, "Name")));
                    continue;
                }
                File objFile = new File
                {
                    Name = Text(objItemJson, "Name"),
                    Length = objItemJson.TryGetProperty("Size", out JsonElement objSize) ? objSize.GetInt64() : 0,
                    TimeLastModified = Modified(objItemJson),
                    ListItemAllFields = new ListItem()
                };
                FillSecurable(objFile.ListItemAllFields, objItemJson);
                objFolder.Files.m_Items.Add(objFile);
            }
            return objFolder;
        }

        private void FillSecurable(SecurableObject objSecurable, JsonElement objJson)
        {
            objSecurable.HasUniqueRoleAssignments = objJson.TryGetProperty("RoleAssignments", out JsonElement objAssignments);
            foreach (JsonElement objAssignmentJson in Array(objJson, "RoleAssignments"))
            {
                RoleAssignment objAssignment = new RoleAssignment { Member = m_Principals[Text(objAssignmentJson, "Member")] };
                foreach (JsonElement objRole in Array(objAssignmentJson, "Roles"))
                    objAssignment.RoleDefinitionBindings.m_Items.Add(m_RoleDefinitions[objRole.GetString()]);
                objSecurable.RoleAssignments.m_Items.Add(objAssignment);
            }
        }

        private static string Text(JsonElement objJson, string strName)
        {
            return objJson.TryGetProperty(strName, out JsonElement objValue) ? objValue.GetString() : null;
        }

        private static DateTime Modified(JsonElement objJson)
        {
            return objJson.TryGetProperty("Modified", out JsonElement objValue) ? objValue.GetDateTime() : DateTime.MinValue;
        }

        private static IEnumerable<JsonElement> Array(JsonElement objJson, string strName)
        {
            return objJson.TryGetProperty(strName, out JsonElement objValue) ? objValue.EnumerateArray() : Enumerable.Empty<JsonElement>();
        }
        #endregion
    }
}
