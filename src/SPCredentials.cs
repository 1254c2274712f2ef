/*
 * Plain holder for a site, user name and password, read by CredentialHelper.
 */
namespace SharePointPerm
{
    public class SPCredentials
    {
        public string Site { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
