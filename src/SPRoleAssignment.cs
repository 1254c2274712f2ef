using System;

namespace SharePointPerm
{
    public class SPRoleAssignment : ICloneable
    {
      
        /// <summary>
        /// To specify whether a member is a group or a user.
        /// </summary>
        public PrincipalType PrincipalType { get; set; }

        /// <summary>
        /// Represents a member of a Web site.
        /// </summary>
       public SPMember Member { get; set; }

        /// <summary>
        /// Represents a role binding .
        /// </summary>
        public SPRoleDefBindings RoleDefBindings { get; set; }

        #region Clone funcs

        public object Clone()
        {
            SPRoleAssignment objSPRoleAssignment = (SPRoleAssignment)MemberwiseClone();
            objSPRoleAssignment.Member = (SPMember)Member.Clone();
            objSPRoleAssignment.RoleDefBindings = (SPRoleDefBindings)RoleDefBindings.Clone();
            return objSPRoleAssignment;
        }
        #endregion
    }
}
