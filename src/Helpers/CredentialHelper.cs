/*
 * Builds credentials from a user name and password, using Windows network credentials for names
 * containing a backslash and SharePoint Online credentials otherwise.
 */
using Microsoft.SharePoint.Client;
using System.Net;
using System.Security;

namespace SharePointPerm.Helpers
{
    public static class CredentialHelper
    {
        public static ICredentials GetCredentials(string UserName, string Password)
        {
            SecureString passWord = new SecureString();

            foreach (char c in Password)
                passWord.AppendChar(c);
            if (UserName.Contains("\\"))
                return new NetworkCredential(UserName, passWord);
            else return new SharePointOnlineCredentials(UserName, passWord);

           

        }
        public static ICredentials GetCredentials(SPCredentials CurrentUserCredentials )
        {
            return GetCredentials(CurrentUserCredentials.UserName, CurrentUserCredentials.Password);
        }


    }
}
