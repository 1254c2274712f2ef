/*
 * Wraps a list of site groups and deep-copies it on Clone.
 */
using System;
using System.Collections.Generic;

namespace SharePointPerm
{
    public class SPSiteGroups : ICloneable
    {
        #region properties

        public List<SPGroup> SiteGroups
        {
            get;
            set;
        }
        #endregion

        #region Clone funcs

        /// <summary>
        /// The copy gets a new list of cloned groups, each carrying its own cloned users; a null
        /// SiteGroups throws.
        /// </summary>
        public object Clone()
        {
            SPSiteGroups objSPSiteGroups = (SPSiteGroups)MemberwiseClone();
            objSPSiteGroups.SiteGroups = new List<SPGroup>();
            for (int nGroup = 0; nGroup < SiteGroups.Count; nGroup++)
                objSPSiteGroups.SiteGroups.Add((SPGroup)SiteGroups[nGroup].Clone());
            return objSPSiteGroups;
        }
        #endregion
    }
}
