/*
 * User record holding display name, email, login, id, group membership text and site-admin flag.
 */
using System;

namespace SharePointPerm
{
    public class SPUser: ICloneable
    {
        #region properties
        public string DisplayName
        {
            get;
            set;
        }
    
        public string Email
        {
            get;
            set;
        }
        public string LoginId
        {
            get;
            set;
        }
        public int id
        {
            get;
            set;
        }
        public string MemberOf//Groups
        {
            get;
            set;
        }
        public bool IsSiteAdmin
        {
            get;
            set;
        }


        #endregion

        #region Clone funcs

        /// <summary>
        /// A shallow MemberwiseClone fully separates the copy, because every member is a string,
        /// int or bool.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();

        }
        #endregion
    }
}
