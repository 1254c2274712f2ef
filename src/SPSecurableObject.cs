namespace SharePointPerm
{
    /// <summary>
    /// A SharePoint object queued for scanning, with what the scan hands on from its parent
    /// </summary>
    public class SPSecurableObject : SPObjectInfo
    {
        /// <summary>
        ///permissions of the object, "member, role1;role2;#member2, role;#"
        /// </summary>
        public string strPermString { get; set; }
        /// <summary>
        ///url of the web that holds the object
        /// </summary>
        public string WebUrl { get; set; }
        /// <summary>
        ///url of the list that holds the object
        /// </summary>
        public string ListUrl { get; set; }
    }
}
