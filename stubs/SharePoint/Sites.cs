// Stand-in for SharePoint's site object model (Microsoft.SharePoint): site collections, webs and
// their collections, kept in the stand-in farm (see Administration.cs) and saved with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    /// <summary>What the farm keeps of a site collection; SPSite objects are handles on it.</summary>
    [DataContract(IsReference = true)]
    internal sealed class SPSiteData
    {
        [DataMember] internal Guid Id = Guid.NewGuid();
        [DataMember] internal SPWebApplication WebApplication;
        [DataMember] internal string ServerRelativeUrl;
        [DataMember] internal SPWeb RootWeb;
        [DataMember] internal List<SPUser> Users = new List<SPUser>();
        [DataMember] internal List<SPGroup> Groups = new List<SPGroup>();
        [DataMember] internal List<SPRoleDefinition> RoleDefinitions = new List<SPRoleDefinition>();
        [DataMember] internal int LastPrincipalId;

        internal const string SystemAccount = @"SHAREPOINT\system";

        /// <summary>A new site collection with SharePoint's usual role definitions and the groups the screens use.</summary>
        internal SPSiteData(SPWebApplication app, string serverRelativeUrl, string title)
        {
            WebApplication = app;
            ServerRelativeUrl = serverRelativeUrl;
            RootWeb = new SPWeb(this, null, string.Empty, title, string.Empty, "STS#0");
            int id = 1073741823;
            foreach (string role in new[] { "Full Control", "Design", "Contribute", "Read", "Limited Access" })
                RoleDefinitions.Add(new SPRoleDefinition(id++, role));
            SPUser system = EnsureUser(SystemAccount, string.Empty, "System Account", string.Empty);
            system.IsSiteAdmin = true;
            foreach (string group in new[] { "Everyone", "Clients", "Employees" })
                AddGroup(group, RootWeb, system, null, string.Empty);
        }

        internal SPFarm Farm { get { return WebApplication.Farm; } }

        internal string Url { get { return WebApplication.Url + ServerRelativeUrl.TrimEnd('/'); } }

        internal IEnumerable<SPWeb> AllWebs { get { return RootWeb.Descendants(); } }

        internal SPUser FindUser(string loginName)
        {
            return Users.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The site user with this login name, added to the site users when first seen.</summary>
        internal SPUser EnsureUser(string loginName, string email, string name, string notes)
        {
            SPUser user = FindUser(loginName);
            if (user == null)
            {
                user = new SPUser(this, ++LastPrincipalId, loginName, email, name, notes);
                Users.Add(user);
            }
            return user;
        }

        internal SPGroup AddGroup(string name, SPWeb web, SPUser owner, SPUser defaultUser, string description)
        {
            if (Groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("The specified name is already in use.");
            SPGroup group = new SPGroup(this, ++LastPrincipalId, name, web, owner, description);
            if (defaultUser != null)
                group.Members.Add(defaultUser);
            Groups.Add(group);
            return group;
        }
    }

    public class SPSite : IDisposable
    {
        internal readonly SPSiteData Data;

        internal SPSite(SPSiteData data) { Data = data; }

        public SPSite(Guid id) : this(Find(s => s.Id == id, id.ToString())) { }

        /// <summary>The site collection holding this absolute URL.</summary>
        public SPSite(string requestUrl) : this(FindByUrl(requestUrl)) { }

        internal static SPSiteData FindByUrl(string requestUrl)
        {
            Uri uri = new Uri(requestUrl);
            return SPFarm.Local.Applications
                .Where(a => Uri.Compare(new Uri(a.Url), uri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                .SelectMany(a => a.SiteData)
                .Where(s => (uri.AbsolutePath.TrimEnd('/') + "/").StartsWith(s.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.ServerRelativeUrl.Length)
                .FirstOrDefault() ?? Find(s => false, requestUrl);
        }

        private static SPSiteData Find(Func<SPSiteData, bool> match, string what)
        {
            SPSiteData data = SPFarm.Local.Applications.SelectMany(a => a.SiteData).FirstOrDefault(match);
            if (data == null)
                throw new System.IO.FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", what));
            return data;
        }

        public Guid ID { get { return Data.Id; } }
        public string Url { get { return Data.Url; } }
        public string ServerRelativeUrl { get { return Data.ServerRelativeUrl; } }
        public SPWeb RootWeb { get { return Data.RootWeb; } }
        public SPWebApplication WebApplication { get { return Data.WebApplication; } }
        public SPWebCollection AllWebs { get { return new SPWebCollection(Data.RootWeb, true); } }
        /// <summary>
        /// The flag is stored but never checked, so updates go through whatever its value, unlike
        /// SharePoint, which refuses updates during a GET request unless it is set to true.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }

        public SPWeb OpenWeb(Guid id) { return AllWebs[id]; }

        /// <summary>
        /// The lcid argument is ignored in this stub, and the same three templates come back for
        /// every language, unlike SharePoint, which lists the templates installed for that
        /// language.
        /// </summary>
        public SPWebTemplateCollection GetWebTemplates(uint lcid)
        {
            return new SPWebTemplateCollection(new[] { new SPWebTemplate("STS#0", "Team Site"), new SPWebTemplate("STS#1", "Blank Site"), new SPWebTemplate("STS#2", "Document Workspace") });
        }

        /// <summary>No custom templates are uploaded to the stand-in farm.</summary>
        public SPWebTemplateCollection GetCustomWebTemplates(uint lcid)
        {
            // SharePoint returns the custom templates uploaded for that language, while this stub
            // always gives an empty collection.
            return new SPWebTemplateCollection(new SPWebTemplate[0]);
        }

        /// <summary>
        /// Empty in this stub, unlike SharePoint, where Dispose frees the unmanaged resources
        /// behind the site object.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication _app;

        internal SPSiteCollection(SPWebApplication app) { _app = app; }

        public int Count { get { return _app.SiteData.Count; } }

        public SPSite this[int index] { get { return new SPSite(_app.SiteData[index]); } }

        public IEnumerator<SPSite> GetEnumerator() { return _app.SiteData.Select(s => new SPSite(s)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPWebTemplate
    {
        internal SPWebTemplate(string name, string title)
        {
            Name = name;
            Title = title;
        }

        public string Name { get; private set; }
        public string Title { get; private set; }
    }

    public sealed class SPWebTemplateCollection : IEnumerable<SPWebTemplate>
    {
        private readonly IList<SPWebTemplate> _templates;

        internal SPWebTemplateCollection(IList<SPWebTemplate> templates) { _templates = templates; }

        public int Count { get { return _templates.Count; } }

        public IEnumerator<SPWebTemplate> GetEnumerator() { return _templates.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    [DataContract(IsReference = true)]
    public class SPWeb : IDisposable
    {
        [DataMember] private Guid _id = Guid.NewGuid();
        [DataMember] internal SPSiteData SiteData;
        [DataMember] private SPWeb _parent;
        [DataMember] private string _name;
        [DataMember] private string _title;
        [DataMember] private string _description;
        [DataMember] private string _template;
        [DataMember] internal List<SPWeb> Children = new List<SPWeb>();
        [DataMember] internal List<SPList> ListData = new List<SPList>();
        [DataMember] internal List<SPRoleAssignment> Assignments = new List<SPRoleAssignment>();
        [DataMember] private bool _uniqueAssignments;

        internal SPWeb(SPSiteData site, SPWeb parent, string name, string title, string description, string template)
        {
            SiteData = site;
            _parent = parent;
            _name = name;
            _title = title;
            _description = description;
            _template = template;
            _uniqueAssignments = parent == null;
        }

        public Guid ID { get { return _id; } }
        public string Name { get { return _name; } }
        public string Title { get { return _title; } set { _title = value; } }
        public string Description { get { return _description; } set { _description = value; } }
        public string WebTemplate { get { return _template; } }
        public bool IsRootWeb { get { return _parent == null; } }
        public SPWeb ParentWeb { get { return _parent; } }
        public Guid ParentWebId { get { return _parent == null ? Guid.Empty : _parent.ID; } }
        public SPSite Site { get { return new SPSite(SiteData); } }
        public bool AllowUnsafeUpdates { get; set; }

        public string ServerRelativeUrl
        {
            get { return IsRootWeb ? SiteData.ServerRelativeUrl : _parent.ServerRelativeUrl.TrimEnd('/') + "/" + _name; }
        }

        public string Url { get { return SiteData.WebApplication.Url + ServerRelativeUrl.TrimEnd('/'); } }

        public SPWebCollection Webs { get { return new SPWebCollection(this, false); } }

        public SPListCollection Lists { get { return new SPListCollection(this); } }

        /// <summary>The site's user information list: one item a site user, its ID the user's ID.</summary>
        public SPList SiteUserInfoList { get { return new SPList(this); } }

        public SPGroupCollection SiteGroups { get { return new SPGroupCollection(SiteData, this, () => SiteData.Groups); } }

        /// <summary>The groups that hold a role on this web.</summary>
        public SPGroupCollection Groups
        {
            get { return new SPGroupCollection(SiteData, this, () => EffectiveAssignments.Select(a => a.Member).OfType<SPGroup>().ToList()); }
        }

        public SPUserCollection SiteUsers { get { return new SPUserCollection(SiteData, null, () => SiteData.Users); } }

        public SPUserCollection SiteAdministrators
        {
            get { return new SPUserCollection(SiteData, null, () => SiteData.Users.Where(u => u.IsSiteAdmin).ToList()); }
        }

        /// <summary>The user of the current request, or the system account outside a request.</summary>
        public SPUser CurrentUser
        {
            get
            {
                string login = SPContext.CurrentLoginName;
                if (login == null)
                    return null;
                SPUser user = SiteData.FindUser(login);
                if (user == null)
                {
                    user = SiteData.EnsureUser(login, string.Empty, login.Substring(login.LastIndexOfAny(new[] { ':', '\\' }) + 1), string.Empty);
                    SiteData.Farm.Save();
                }
                return user;
            }
        }

        public SPRoleDefinitionCollection RoleDefinitions { get { return new SPRoleDefinitionCollection(SiteData.RoleDefinitions); } }

        public SPRoleAssignmentCollection RoleAssignments { get { return new SPRoleAssignmentCollection(this); } }

        public bool HasUniqueRoleAssignments { get { return _uniqueAssignments; } }

        internal List<SPRoleAssignment> EffectiveAssignments { get { return _uniqueAssignments ? Assignments : _parent.EffectiveAssignments; } }

        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (_uniqueAssignments)
                return;
            if (copyRoleAssignments)
                Assignments = _parent.EffectiveAssignments.Select(a => a.Copy()).ToList();
            _uniqueAssignments = true;
            SiteData.Farm.Save();
        }

        public void Update() { SiteData.Farm.Save(); }

        /// <summary>Deletes this web; a web that still has sub-webs can't be deleted.</summary>
        public void Delete()
        {
            if (IsRootWeb)
                throw new SPException("The root web of a site collection can't be deleted.");
            if (Children.Count > 0)
                throw new SPException(string.Format("Error deleting Web site \"{0}\". You can't delete a site that has subsites.", ServerRelativeUrl));
            _parent.Children.Remove(this);
            SiteData.Farm.Save();
        }

        /// <summary>
        /// Empty in this stub, unlike SharePoint, where Dispose frees the unmanaged resources
        /// behind the web object.
        /// </summary>
        public void Dispose() { }

        internal IEnumerable<SPWeb> Descendants()
        {
            yield return this;
            foreach (SPWeb child in Children.ToList())
                foreach (SPWeb web in child.Descendants())
                    yield return web;
        }
    }

    /// <summary>A web's sub-webs, or every web of a site collection (SPSite.AllWebs).</summary>
    public sealed class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly SPWeb _web;
        private readonly bool _all;

        internal SPWebCollection(SPWeb web, bool allWebsOfSite)
        {
            _web = web;
            _all = allWebsOfSite;
        }

        private List<SPWeb> Webs { get { return _all ? _web.SiteData.AllWebs.ToList() : _web.Children; } }

        public int Count { get { return Webs.Count; } }

        public SPWeb this[int index] { get { return Webs[index]; } }

        public SPWeb this[Guid id]
        {
            get
            {
                SPWeb web = Webs.FirstOrDefault(w => w.ID == id);
                if (web == null)
                    throw new System.IO.FileNotFoundException(string.Format("There is no Web with the ID {0}.", id));
                return web;
            }
        }

        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, SPWebTemplate webTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            return Add(strWebUrl, strTitle, strDescription, nLCID, webTemplate == null ? null : webTemplate.Name, useUniquePermissions, bConvertIfThere);
        }

        /// <summary>A new web below this one (for AllWebs, below the root web).</summary>
        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string webTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            // nLCID and bConvertIfThere are never read in this stub: the new web gets no language,
            // and an existing folder is never converted, unlike SharePoint, which uses both.
            SPWeb parent = _all ? _web.SiteData.RootWeb : _web;
            // Like SharePoint, a site address takes none of these characters.
            if (strWebUrl.IndexOfAny("~\"#%&*:<>?/\\{|}".ToCharArray()) >= 0)
                throw new SPException(string.Format("The Web site address \"{0}\" contains invalid characters.", strWebUrl));
            if (parent.Children.Any(w => string.Equals(w.Name, strWebUrl, StringComparison.OrdinalIgnoreCase)))
                throw new SPException(string.Format("The Web site address \"{0}/{1}\" is already in use.", parent.ServerRelativeUrl.TrimEnd('/'), strWebUrl));
            SPWeb web = new SPWeb(parent.SiteData, parent, strWebUrl, strTitle, strDescription, webTemplate);
            if (useUniquePermissions)
                web.BreakRoleInheritance(false);
            parent.Children.Add(web);
            parent.SiteData.Farm.Save();
            return web;
        }

        public IEnumerator<SPWeb> GetEnumerator() { return Webs.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
