/*
 * Role name with its permission list, cloned deeply so the copy's list holds its own permission
 * objects.
 */
using System;
using System.Collections.Generic;

namespace SharePointPerm
{
    public class SPRoleDefBindings : ICloneable
    {
        public string RoleName;
        public List<SPBasePermissions> Permissions;
        #region Clone func
        /// <summary>
        /// RoleName comes across through MemberwiseClone; a null Permissions list makes Count throw
        /// NullReferenceException.
        /// </summary>
        public object Clone()
        {
            SPRoleDefBindings objSPRoleDefBindings = (SPRoleDefBindings)this.MemberwiseClone();
            objSPRoleDefBindings.Permissions = new List<SPBasePermissions>();

            for (int nPerm = 0; nPerm < Permissions.Count; nPerm++)
                objSPRoleDefBindings.Permissions.Add((SPBasePermissions)Permissions[nPerm].Clone());

            return objSPRoleDefBindings;
        }
        #endregion
    }
}
