/*
 * Plain field record pairing one member with one role and its permissions text on the object
 * identified by ObjectId.
 */
using System;

namespace SharePointPerm
{
    public class SPMemberRoles
    {
        public string RoleName;
        public int RoleId;
        public string RoleType;
        public string Member;
        public string MemberType;
        public int MemberId;
        public string MemberLoginId;
        public string Permissions;
        public Guid ObjectId;
    }
}
