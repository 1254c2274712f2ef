using System;


namespace SharePointPerm
{
    public class SPObjectInfo
    {
        /// <summary>
        /// sites name, list name, or file name
        /// </summary>
        public string ObjectName { get; set; }
        /// <summary>
        /// list view id, list id, or file item id
        /// </summary>
        public Guid ObjectId { get; set; } //ObjectGUID
        /// <summary>
        /// list item id
        /// </summary>
        public int ObjectIdInt { get; set; }
        /// <summary>
        /// site web id or list id
        /// </summary>
        public Guid ParentId { get; set; }
        /// <summary>
        ///list view id
        /// </summary>
        public Guid ParentListId { get; set; } //ParentViewGUID
        /// <summary>
        ///site id
        /// </summary>
        public Guid SiteId { get; set; }
        /// <summary>
        ///Web Scoped client context
        /// </summary>
        public string ClientContextUrl { get; set; }
        /// <summary>
        ///site url
        /// </summary>
        public string ObjectUrl { get; set; }
        /// <summary>
        ///parent url
        /// </summary>
        public string PerentUrl { get; set; }
        /// <summary>
        ///last scan datetime
        /// </summary>
        public DateTime LastModified { get; set; }
        /// <summary>
        ///if the object as unique persmissions
        /// </summary>
        public bool HasUniquePermissions { get; set; }
        /// <summary>
        ///used for permission assignemnts and breakingn inheritance for lazy loading
        /// </summary>
        public bool PermissionsLoaded { get; set; }
        /// <summary>
        ///used for assigning permissions to objects without unique permissions (faster, less SharePoint parsing to obtain more information)
        /// </summary>
        public Guid RoleAssignment { get; set; }
        /// <summary>
        ///object type enumeration
        /// </summary>
        public SPSecurableObjectTypes ObjectType { get; set; }
        /// <summary>
        ///holds file size in bytes of the file object
        /// </summary>
        public long ObjectSize { get; set; }
        /// <summary>
        ///permission ids, used for sorting files and foldres
        /// </summary>
        public int nPermId { set; get; }
        #region extra props
        public int nParentDepth { get; set; }
        public int nDepth { get; set; }
        #endregion
        /// <summary>
        ///site collection id
        /// </summary>
        public int SiteCollectionID { get; set; }
        public long CurrentID { get; set; }
        public long ParentID { get; set; }

        public string PermInfo { get; set; }
    }
}
