/*
 * Checks the library's helpers one at a time: password encryption round trip, mailbox rights
 * parsing, XML and text file output, the choice of credential type, how the SQL Server wrapper
 * behaves when the server can't be reached, and that Clone copies role assignments, users and
 * groups in depth. No test opens a SharePoint site; the credential test only builds credential
 * objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.SharePoint.Client;
using SharePointPerm.Helpers;
using Xunit;

namespace SharePointPerm.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void EncryptedPasswordComesBackAsItWentIn()
        {
            string strEncrypted = SPPerm.EncryptString("P@ssw0rd!");

            // The test checks only that the encrypted text differs from the input and decrypts
            // back to it, not what the encrypted text is.
            Assert.NotEqual("P@ssw0rd!", strEncrypted);
            Assert.Equal("P@ssw0rd!", SPPerm.DecyptString(strEncrypted));
        }

        [Fact]
        public void MailboxPermissionAddsEveryKnownRight()
        {
            // Named rights are combined with bitwise OR, and "SendBehalf" is expected to map to
            // PermCount.sendbehalf; an unknown name such as "Bogus" adds nothing, which leaves
            // only ReadPermission.
            Assert.Equal(PermCount.FullAccess | PermCount.SendAs | PermCount.sendbehalf, new MailboxPermission("FullAccess, SendAs, SendBehalf").PermissionResult);
            Assert.Equal(PermCount.ReadPermission, new MailboxPermission("Bogus, ReadPermission").PermissionResult);
        }

        [Fact]
        public void SecurableObjectIsSavedAndLoadedAsXml()
        {
            // GetTempFileName creates an empty file that SerializeToXML then writes over.
            string strFile = Path.GetTempFileName();
            SPSecurableObject objSaved = new SPSecurableObject
            {
                ObjectUrl = Site.strUrl + "/Shared Documents",
                ObjectType = SPSecurableObjectTypes.Library,
                strPermString = "Bob, Read;#",
                WebUrl = Site.strUrl,
                ListUrl = "Shared Documents"
            };

            XmlHelper.SerializeToXML(objSaved, strFile);
            SPSecurableObject objLoaded = XmlHelper.LoadFromXml(strFile);

            // The three properties declared on SPSecurableObject are checked along with ObjectUrl
            // and ObjectType from its base class.
            Assert.Equal(objSaved.ObjectUrl, objLoaded.ObjectUrl);
            Assert.Equal(SPSecurableObjectTypes.Library, objLoaded.ObjectType);
            Assert.Equal(objSaved.strPermString, objLoaded.strPermString);
            Assert.Equal(objSaved.WebUrl, objLoaded.WebUrl);
            Assert.Equal(objSaved.ListUrl, objLoaded.ListUrl);
        }

        [Fact]
        public void SaveFileWritesTheText()
        {
            string strFile = Path.GetTempFileName();

            FileHelper.SaveFile("report", strFile);

            // The file must hold exactly the text passed in, with nothing added after it.
            Assert.Equal("report", System.IO.File.ReadAllText(strFile));
        }

        [Fact]
        public void DomainUserGetsNetworkCredentialsAndOthersSharePointOnlineCredentials()
        {
            Assert.Equal("DEMO\\bob", Assert.IsType<NetworkCredential>(CredentialHelper.GetCredentials("DEMO\\bob", "pw")).UserName);
            Assert.Equal("alice@demo.test", Assert.IsType<SharePointOnlineCredentials>(CredentialHelper.GetCredentials(new SPCredentials { UserName = "alice@demo.test", Password = "pw" })).UserName);
        }

        [Fact]
        public void SqlServerThatCannotBeReachedGivesErrorsAndNoIds()
        {
            // The error message is checked right after construction, so the constructor is
            // expected to try the connection itself.
            CSqlDataBase objDb = new CSqlDataBase("SPPermTests", Site.strSqlServer, "sa", "secret", false, 60, 60);
            // id starts at 7, so the later check for -1 shows that the failed call wrote -1 rather
            // than leaving id as it was.
            int id = 7;

            Assert.NotEqual("", objDb.m_strErrMsg);
            Assert.False(objDb.IsOpen());
            Assert.False(objDb.ExecuteAndRetrieveId(ref id, "EXECUTE [dbo].[sp_GetRoleDefIDByNameSP] @NAME, @SCAN_ID",
                new System.Data.SqlClient.SqlParameter("@NAME", "Read"), new System.Data.SqlClient.SqlParameter("@SCAN_ID", 1)));
            Assert.Equal(-1, id);
            // Each call on the unopened connection returns false rather than throwing.
            Assert.False(objDb.ExecuteQuery("delete from tblParentPathSP"));
            Assert.False(objDb.UpdateObjectDetails(new System.Data.DataTable(), 6, "tblParentPathSP"));
        }

        [Fact]
        public void CloneOfARoleAssignmentSharesNothingWithTheOriginal()
        {
            SPUser objUser = new SPUser { DisplayName = "Bob", LoginId = "DEMO\\bob" };
            SPRoleAssignment objOriginal = new SPRoleAssignment
            {
                PrincipalType = PrincipalType.Group,
                Member = new SPMember { User = objUser, Group = new SPGroup { GroupName = "Demo Members", Users = new List<SPUser> { objUser } } },
                RoleDefBindings = new SPRoleDefBindings { RoleName = "Read", Permissions = new List<SPBasePermissions> { new SPBasePermissions { PermissionName = "ViewPages" } } }
            };

            // Clone returns object, so the copy has to be cast back.
            SPRoleAssignment objCopy = (SPRoleAssignment)objOriginal.Clone();

            Assert.Equal(PrincipalType.Group, objCopy.PrincipalType);
            // Every nested object and list has to be a new instance that holds equal values.
            Assert.NotSame(objOriginal.Member, objCopy.Member);
            Assert.NotSame(objUser, objCopy.Member.User);
            Assert.Equal("DEMO\\bob", objCopy.Member.User.LoginId);
            Assert.NotSame(objOriginal.Member.Group.Users, objCopy.Member.Group.Users);
            // The original uses one user for both Member.User and the group's list, and neither of
            // the copy's users may be that instance.
            Assert.NotSame(objUser, objCopy.Member.Group.Users[0]);
            Assert.Equal("Bob", objCopy.Member.Group.Users[0].DisplayName);
            Assert.NotSame(objOriginal.RoleDefBindings.Permissions, objCopy.RoleDefBindings.Permissions);
            Assert.NotSame(objOriginal.RoleDefBindings.Permissions[0], objCopy.RoleDefBindings.Permissions[0]);
            Assert.Equal("ViewPages", objCopy.RoleDefBindings.Permissions[0].PermissionName);
        }

        [Fact]
        public void CloneOfSiteUsersAndGroupsCopiesEveryUser()
        {
            SPUser objUser = new SPUser { DisplayName = "Bob" };
            SPSiteUsers objUsers = new SPSiteUsers { SiteUsers = new List<SPUser> { objUser } };
            SPSiteGroups objGroups = new SPSiteGroups { SiteGroups = new List<SPGroup> { new SPGroup { GroupName = "Demo Members", Users = new List<SPUser> { objUser } } } };
            SPCGroup objCGroup = new SPCGroup { GroupName = "Demo Members", Users = new List<SPUser> { objUser } };

            SPSiteUsers objUsersCopy = (SPSiteUsers)objUsers.Clone();
            SPSiteGroups objGroupsCopy = (SPSiteGroups)objGroups.Clone();
            SPCGroup objCGroupCopy = (SPCGroup)objCGroup.Clone();

            // Each kind of clone is expected to copy the users in its lists, not share them.
            Assert.NotSame(objUser, objUsersCopy.SiteUsers[0]);
            Assert.NotSame(objGroups.SiteGroups[0], objGroupsCopy.SiteGroups[0]);
            Assert.NotSame(objUser, objGroupsCopy.SiteGroups[0].Users[0]);
            Assert.NotSame(objUser, objCGroupCopy.Users[0]);
            Assert.Equal("Bob", objCGroupCopy.Users[0].DisplayName);

            // a group whose users were never set clones with none
            Assert.Empty(((SPMember)new SPMember { Group = new SPGroup { GroupName = "Owners" } }.Clone()).Group.Users);
            Assert.Empty(((SPCGroup)new SPCGroup { GroupName = "Owners" }.Clone()).Users);
        }
    }
}
