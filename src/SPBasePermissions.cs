using System;

namespace SharePointPerm
{
    public class SPBasePermissions : ICloneable
    {
        /// <summary>
        ///    Gets or sets the mask that specifies which permissions of a Web site are enabled or disabled.
        /// </summary>
        public string PermissionName { get; set; }
        #region Clone funcs

        public object Clone()
        {
           return MemberwiseClone();
        }
        #endregion

    }
}
