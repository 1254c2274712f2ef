/*
 * Wraps a list of site users and deep-copies it on Clone.
 */
using System;
using System.Collections.Generic;

namespace SharePointPerm
{
    public class SPSiteUsers : ICloneable
    {
        #region properties

        public List<SPUser> SiteUsers
        {
            get;
            set;
        }
        #endregion

        #region Clone funcs

        /// <summary>
        /// The copy gets a new list of cloned users, so adding to or removing from either list
        /// leaves the other unchanged; a null SiteUsers throws.
        /// </summary>
        public object Clone()
        {
            SPSiteUsers objSPSiteUsers = (SPSiteUsers)MemberwiseClone();
            objSPSiteUsers.SiteUsers = new List<SPUser>();
            for (int nUser = 0; nUser < SiteUsers.Count; nUser++)
                objSPSiteUsers.SiteUsers.Add((SPUser)SiteUsers[nUser].Clone());
            return objSPSiteUsers;
        }
        #endregion
    }
}
