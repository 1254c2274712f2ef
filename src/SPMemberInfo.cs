/*
 * Flat record describing one user or group, with all details held as strings plus a numeric id.
 */
namespace SharePointPerm
{
    public class SPMemberInfo
    {
        public int id { get; set; }
        public string strMemberType { get; set; }
        public string strName { get; set; }
        public string strEmail { get; set; }
        public string strLoginId { get; set; }
        public string strMembers { get; set; }//for groups
        public string strMemberof { get; set; }//for user
        public string strOwner { get; set; }//for group
    }
}
