// Stand-in for Microsoft.SharePoint.Client.SharePointOnlineCredentials, the SharePoint Online sign-in.
// It keeps the name and password and calls out to nothing; ClientContext checks the name against the site's users.
using System;
using System.Net;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    public class SharePointOnlineCredentials : ICredentials
    {
        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
            Password = password;
        }

        public string UserName { get; private set; }
        public SecureString Password { get; private set; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, Password);
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    // Stand-in for the client object model's kinds of principal
    public enum PrincipalType
    {
        User,
        SharePointGroup
    }
}
