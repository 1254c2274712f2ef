# Stand-in for the SharePoint server's PowerShell snap-in (Microsoft.SharePoint.PowerShell) and for the server object
# model that Get-SPSite and Get-SPWeb hand back: no SharePoint server runs here. Found through PSModulePath, it loads
# when one of its commands is first called and reads the site description file named by $env:SHAREPOINT_STANDIN.
# Its objects hold just the members that SPPerm's scripts read. Get-WmiObject answers the win32_timezone query of
# their GetLocalTime: the server's time zone is this machine's.

if (-not ('Microsoft.SharePoint.SPQuery' -as [type]))
{
    Add-Type -TypeDefinition @'
namespace Microsoft.SharePoint
{
    public enum SPBaseType { GenericList, DocumentLibrary }

    public class SPQuery
    {
        public string Query;
        public object Folder;
    }

    public class SPListItem
    {
        public System.Collections.Hashtable Fields = new System.Collections.Hashtable();
        public object this[string strFieldName] { get { return Fields[strFieldName]; } }
    }
}
'@
}

function Get-Modified($Json)
{
    if ($Json.Modified) { [datetime]$Json.Modified } else { [datetime]::MinValue }
}

function Add-Security($Object, $Json, $Site)
{
    $Object | Add-Member HasUniqueRoleAssignments ($null -ne $Json.RoleAssignments)
    $Object | Add-Member RoleAssignments @(foreach ($Assignment in $Json.RoleAssignments)
    {
        $Member = $Site.Users[$Assignment.Member]
        if (-not $Member) { $Member = $Site.Groups[$Assignment.Member] }
        [pscustomobject]@{ Member = $Member; RoleDefinitionBindings = @(foreach ($Role in $Assignment.Roles) { $Site.Roles[$Role] }) }
    })
}

function New-ListItem($Json, $RelativeUrl, $List, $Web, $Site)
{
    $Site.ItemCount++
    $Item = [Microsoft.SharePoint.SPListItem]::new()
    $Item.Fields['Modified'] = Get-Modified $Json
    $Item.Fields['UniqueId'] = [guid]::NewGuid()
    $Item | Add-Member -NotePropertyMembers ([ordered]@{
        Name = $Json.Name; Title = $Json.Name; FileSystemObjectType = $Json.Type; Url = $RelativeUrl; ID = $Site.ItemCount
        Web = $Web; ParentList = $List; Owner = $Json.Owner
        File = $(if ($Json.Type -eq 'File') { [pscustomobject]@{ Length = [long]$Json.Size } })
    })
    Add-Security $Item $Json $Site
    $Item | Add-Member Items @(foreach ($Child in $Json.Items) { New-ListItem $Child "$RelativeUrl/$($Child.Name)" $List $Web $Site })
    if ($Json.Type -eq 'Folder') { $Web.Folders["$($Web.Url)/$RelativeUrl"] = $Item }
    $Item
}

function New-Web($Json, $Url, $Site, $IsRoot)
{
    $Web = [pscustomobject]@{
        Url = $Url; Name = $(if ($IsRoot) { '' } else { $Url.Substring($Url.LastIndexOf('/') + 1) }); Title = $Json.Title
        IsRootWeb = $IsRoot; ID = [guid]::NewGuid(); LastItemModifiedDate = Get-Modified $Json
        SiteUsers = @($Site.Users.Values); SiteGroups = @($Site.Groups.Values); RoleDefinitions = $Site.RoleDefinitions
        Folders = @{}
    }
    Add-Security $Web $Json $Site
    $Web | Add-Member Webs @(foreach ($SubWeb in $Json.Webs) { New-Web $SubWeb $SubWeb.Url $Site $false })
    $Web | Add-Member Lists @(foreach ($ListJson in $Json.Lists)
    {
        $List = [pscustomobject]@{
            Title = $ListJson.Title; Hidden = [bool]$ListJson.Hidden; BaseType = [Microsoft.SharePoint.SPBaseType]$ListJson.BaseType
            ParentWeb = $Web; ID = [guid]::NewGuid(); LastItemModifiedDate = Get-Modified $ListJson
        }
        Add-Security $List $ListJson $Site
        $List | Add-Member RootFolder ([pscustomobject]@{ Url = $ListJson.Url })
        $List.RootFolder | Add-Member Items @(foreach ($ItemJson in $ListJson.Items) { New-ListItem $ItemJson "$($ListJson.Url)/$($ItemJson.Name)" $List $Web $Site })
        $List | Add-Member -MemberType ScriptMethod -Name GetItems -Value { param($Query) if ($Query.Folder) { $Query.Folder.Items } else { $this.RootFolder.Items } }
        $List
    })
    $Web | Add-Member -MemberType ScriptMethod -Name GetList -Value { param($ListUrl) $this.Lists | Where-Object { "$($this.Url)/$($_.RootFolder.Url)" -eq $ListUrl } }
    # a folder URL that the web lacks gives a folder that does not exist, with no items
    $Web | Add-Member -MemberType ScriptMethod -Name GetFolder -Value { param($FolderUrl) if ($this.Folders[$FolderUrl]) { $this.Folders[$FolderUrl] } else { [pscustomobject]@{ Items = @() } } }
    $Web
}

function Get-AllWebs($Web)
{
    $Web
    foreach ($SubWeb in $Web.Webs) { Get-AllWebs $SubWeb }
}

function Get-SPSite([string]$Identity)
{
    $Json = (Get-Content -Raw -LiteralPath $env:SHAREPOINT_STANDIN | ConvertFrom-Json).Sites | Where-Object { $_.Url.TrimEnd('/') -eq $Identity.TrimEnd('/') }
    if (-not $Json)
    {
        Write-Error "No site collection was found at $Identity."
        return
    }
    $Site = @{ Users = @{}; Groups = @{}; Roles = @{}; ItemCount = 0 }
    foreach ($User in $Json.Users) { $Site.Users[$User.Name] = [pscustomobject]@{ Name = $User.Name; UserLogin = $User.LoginName; Email = $User.Email; IsSiteAdmin = [bool]$User.IsSiteAdmin } }
    foreach ($Group in $Json.Groups) { $Site.Groups[$Group.Name] = [pscustomobject]@{ Name = $Group.Name; Owner = $Group.Owner; Users = @(foreach ($Name in $Group.Users) { $Site.Users[$Name] }) } }
    foreach ($Role in $Json.RoleDefinitions) { $Site.Roles[$Role.Name] = [pscustomobject]@{ Id = $Role.Id; Name = $Role.Name; BasePermissions = $Role.BasePermissions; Type = $Role.Type } }
    $Site.RoleDefinitions = @(foreach ($Role in $Json.RoleDefinitions) { $Site.Roles[$Role.Name] })
    $RootWeb = New-Web $Json.RootWeb $Json.Url $Site $true
    [pscustomobject]@{ Url = $Json.Url; RootWeb = $RootWeb; AllWebs = @(Get-AllWebs $RootWeb) }
}

function Get-SPWeb([string]$Identity)
{
    foreach ($Json in (Get-Content -Raw -LiteralPath $env:SHAREPOINT_STANDIN | ConvertFrom-Json).Sites)
    {
        $Web = (Get-SPSite $Json.Url).AllWebs | Where-Object { $_.Url.TrimEnd('/') -eq $Identity.TrimEnd('/') }
        if ($Web) { return $Web }
    }
    Write-Error "No web was found at $Identity."
}

function Get-WmiObject([string]$Class)
{
    if ($Class -eq 'win32_timezone') { [pscustomobject]@{ StandardName = [System.TimeZoneInfo]::Local.Id } }
}

Export-ModuleMember -Function Get-SPSite, Get-SPWeb, Get-WmiObject
