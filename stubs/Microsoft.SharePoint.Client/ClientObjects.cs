// Stand-in for the objects of the SharePoint client object model (Microsoft.SharePoint.Client) that the scan reads.
// ClientContext.ExecuteQuery fills them from the site description; they hold only the members that the project calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client
{
    public enum BaseType
    {
        GenericList,
        DocumentLibrary
    }

    /// <summary>
    /// Every property here keeps its value whether or not it was loaded, while in the real client
    /// object model, reading a property that no query loaded throws
    /// PropertyOrFieldNotInitializedException.
    /// </summary>
    public class ClientObject
    {
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        internal List<T> m_Items = new List<T>();

        public IEnumerator<T> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }
    }

    public class SecurableObject : ClientObject
    {
        public bool HasUniqueRoleAssignments { get; internal set; }
        public ClientObjectCollection<RoleAssignment> RoleAssignments { get; } = new ClientObjectCollection<RoleAssignment>();
    }

    public class Principal : ClientObject
    {
        public string Title { get; internal set; }
        internal string LoginName;
    }

    public class User : Principal
    {
        public bool IsSiteAdmin { get; internal set; }
    }

    public class Group : Principal
    {
        public ClientObjectCollection<User> Users { get; } = new ClientObjectCollection<User>();
    }

    /// <summary>
    /// BasePermissions and RoleTypeKind are strings here, where the real RoleDefinition gives a
    /// BasePermissions object and a RoleType enum.
    /// </summary>
    public class RoleDefinition : ClientObject
    {
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public string BasePermissions { get; internal set; }
        public string RoleTypeKind { get; internal set; }
    }

    public class RoleAssignment : ClientObject
    {
        public Principal Member { get; internal set; }
        public ClientObjectCollection<RoleDefinition> RoleDefinitionBindings { get; } = new ClientObjectCollection<RoleDefinition>();
    }

    public class Web : SecurableObject
    {
        public string Url { get; internal set; }
        public string ServerRelativeUrl { get; internal set; }
        public string Title { get; internal set; }
        public DateTime LastItemModifiedDate { get; internal set; }
        public User CurrentUser { get; internal set; } = new User();
        public ClientObjectCollection<User> SiteUsers { get; internal set; } = new ClientObjectCollection<User>();
        public ClientObjectCollection<Group> SiteGroups { get; internal set; } = new ClientObjectCollection<Group>();
        public ClientObjectCollection<RoleDefinition> RoleDefinitions { get; internal set; } = new ClientObjectCollection<RoleDefinition>();
        public ClientObjectCollection<Web> Webs { get; } = new ClientObjectCollection<Web>();
        public ClientObjectCollection<List> Lists { get; } = new ClientObjectCollection<List>();
    }

    public class List : SecurableObject
    {
        public string Title { get; internal set; }
        public bool Hidden { get; internal set; }
        public BaseType BaseType { get; internal set; }
        public DateTime LastItemModifiedDate { get; internal set; }
        public Folder RootFolder { get; internal set; }
    }

    public class ListItem : SecurableObject
    {
    }

    public class Folder : ClientObject
    {
        public string Name { get; internal set; }
        public string ServerRelativeUrl { get; internal set; }
        public DateTime TimeLastModified { get; internal set; }
        public ListItem ListItemAllFields { get; internal set; }
        public ClientObjectCollection<Folder> Folders { get; } = new ClientObjectCollection<Folder>();
        public ClientObjectCollection<File> Files { get; } = new ClientObjectCollection<File>();
    }

    public class File : ClientObject
    {
        public string Name { get; internal set; }
        public long Length { get; internal set; }
        public DateTime TimeLastModified { get; internal set; }
        public ListItem ListItemAllFields { get; internal set; }
    }
}
