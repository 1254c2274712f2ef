namespace SharePointPerm
{
    using System;

    public class SPMember : ICloneable
    {
        public SPMember()
        {


        }

        #region properties



        /// <summary>
        /// Represents a user account in a site group
        /// </summary>
        public SPGroup Group { get; set; }

        /// <summary>
        /// Represents a user account or a site group
        /// </summary>

        public SPUser User { get; set; }
        #endregion


        public object Clone()
        {
            SPMember objSPMember = new SPMember();
            if (this.Group != null)
                objSPMember.Group = (SPGroup)Group.Clone();

            if (User != null)
                objSPMember.User = (SPUser)User.Clone();
            return objSPMember;
        }
    }
}
