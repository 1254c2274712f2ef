/*
 * Two group models whose Clone methods give the copy its own Users list of cloned SPUser objects,
 * so changing the copy's list or users leaves the original untouched.
 */
using System;
using System.Collections.Generic;

namespace SharePointPerm
{
    /// <summary>
    /// Group record with owner, id, members text and principal type.
    /// </summary>
    public class SPCGroup : ICloneable
    {
        public string GroupName { get; set; }
        public string OwnerName { get; set; }
        public int id { get; set; }
        public string Members { get; set; }
        public Microsoft.SharePoint.Client.Utilities.PrincipalType Type { get; set; }
        public List<SPUser> Users = new List<SPUser>();
        #region Clone funcs

        public object Clone()
        {
            // MemberwiseClone copies the scalar properties; the shared Users list is then replaced
            // with a new one, and a null Users makes Count throw.
            SPCGroup objSPGroup = (SPCGroup)MemberwiseClone();
            objSPGroup.Users = new List<SPUser>();
            for (int nUser = 0; nUser < Users.Count; nUser++)
                objSPGroup.Users.Add((SPUser)Users[nUser].Clone());
            return objSPGroup;
        }
        #endregion
    }
    /// <summary>
    /// Minimal group with a name and its users.
    /// </summary>
    public class SPGroup: ICloneable
    {
        #region properties
        public string GroupName
        {
            get;
            set;
        }

        public List<SPUser> Users = new List<SPUser>();
        #endregion

        #region Clone funcs

        public object Clone()
        {
            SPGroup objSPGroup = (SPGroup)MemberwiseClone();
            objSPGroup.Users = new List<SPUser>();
            for (int nUser = 0; nUser < Users.Count; nUser++)
                objSPGroup.Users.Add((SPUser)Users[nUser].Clone());
            return objSPGroup;
        }
        #endregion
    }
}
