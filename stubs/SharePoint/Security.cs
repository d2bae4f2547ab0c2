// Stand-in for SharePoint's users, groups, role definitions and role assignments
// (Microsoft.SharePoint), kept per site collection in the stand-in farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Microsoft.SharePoint
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(SPUser))]
    [KnownType(typeof(SPGroup))]
    public abstract class SPPrincipal
    {
        [DataMember] internal SPSiteData SiteData;
        [DataMember] private int _id;
        [DataMember] private string _name;

        internal SPPrincipal(SPSiteData site, int id, string name)
        {
            SiteData = site;
            _id = id;
            _name = name;
        }

        public int ID { get { return _id; } }
        public string Name { get { return _name; } set { _name = value; } }
    }

    [DataContract(IsReference = true)]
    public sealed class SPUser : SPPrincipal
    {
        [DataMember] private string _loginName;
        [DataMember] private string _email;
        [DataMember] private string _notes;
        [DataMember] internal bool IsSiteAdminData;
        [DataMember] internal Dictionary<string, object> Fields = new Dictionary<string, object>();

        internal SPUser(SPSiteData site, int id, string loginName, string email, string name, string notes) : base(site, id, name)
        {
            _loginName = loginName;
            _email = email;
            _notes = notes;
        }

        public string LoginName { get { return _loginName; } }
        public string Email { get { return _email; } set { _email = value; } }
        public string Notes { get { return _notes; } set { _notes = value; } }
        public bool IsSiteAdmin { get { return IsSiteAdminData; } set { IsSiteAdminData = value; } }

        public SPGroupCollection Groups
        {
            get { return new SPGroupCollection(SiteData, null, () => SiteData.Groups.Where(g => g.Members.Contains(this)).ToList()); }
        }

        public void Update() { SiteData.Farm.Save(); }
    }

    [DataContract(IsReference = true)]
    public sealed class SPGroup : SPPrincipal
    {
        [DataMember] private SPWeb _parentWeb;
        [DataMember] private SPUser _owner;
        [DataMember] private string _description;
        [DataMember] internal List<SPUser> Members = new List<SPUser>();

        internal SPGroup(SPSiteData site, int id, string name, SPWeb parentWeb, SPUser owner, string description) : base(site, id, name)
        {
            _parentWeb = parentWeb;
            _owner = owner;
            _description = description;
        }

        public string Description { get { return _description; } set { _description = value; } }
        /// <summary>
        /// The owner is read-only in this stub and is fixed when the group is made, unlike
        /// SharePoint, where SPGroup.Owner can also be set.
        /// </summary>
        public SPUser Owner { get { return _owner; } }
        public SPWeb ParentWeb { get { return _parentWeb; } }
        public SPUserCollection Users { get { return new SPUserCollection(SiteData, this, () => Members); } }

        /// <summary>Adds the user, adding it to the site users first when it is new to the site.</summary>
        public void AddUser(string loginName, string email, string name, string notes)
        {
            AddUser(SiteData.EnsureUser(loginName, email, name, notes));
        }

        public void AddUser(SPUser user)
        {
            if (!Members.Contains(user))
                Members.Add(user);
            SiteData.Farm.Save();
        }

        public void RemoveUser(SPUser user)
        {
            Members.Remove(user);
            SiteData.Farm.Save();
        }

        public void Update() { SiteData.Farm.Save(); }
    }

    /// <summary>The site users, a site's administrators, or a group's members.</summary>
    public sealed class SPUserCollection : IEnumerable<SPUser>
    {
        private readonly SPSiteData _site;
        private readonly SPGroup _group;
        private readonly Func<List<SPUser>> _users;

        internal SPUserCollection(SPSiteData site, SPGroup group, Func<List<SPUser>> users)
        {
            _site = site;
            _group = group;
            _users = users;
        }

        public int Count { get { return _users().Count; } }

        public SPUser this[int index] { get { return _users()[index]; } }

        /// <summary>The user with this login name, compared ignoring case.</summary>
        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = _users().FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                    throw new SPException("User cannot be found.");
                return user;
            }
        }

        public SPUser GetByID(int id)
        {
            SPUser user = _users().FirstOrDefault(u => u.ID == id);
            if (user == null)
                throw new SPException("User cannot be found.");
            return user;
        }

        public void Add(string loginName, string email, string name, string notes)
        {
            SPUser user = _site.EnsureUser(loginName, email, name, notes);
            if (_group != null)
                _group.AddUser(user);
            else
                _site.Farm.Save();
        }

        /// <summary>From a group, the member goes; from the site users, the user leaves every group too.</summary>
        public void Remove(string loginName)
        {
            SPUser user = this[loginName];
            if (_group != null)
            {
                _group.RemoveUser(user);
                return;
            }
            foreach (SPGroup group in _site.Groups)
                group.Members.Remove(user);
            _site.Users.Remove(user);
            _site.Farm.Save();
        }

        public IEnumerator<SPUser> GetEnumerator() { return _users().ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPGroupCollection : IEnumerable<SPGroup>
    {
        private readonly SPSiteData _site;
        private readonly SPWeb _web;
        private readonly Func<List<SPGroup>> _groups;

        internal SPGroupCollection(SPSiteData site, SPWeb web, Func<List<SPGroup>> groups)
        {
            _site = site;
            _web = web;
            _groups = groups;
        }

        public int Count { get { return _groups().Count; } }

        public SPGroup this[int index] { get { return _groups()[index]; } }

        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = _groups().FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                    throw new SPException("Group cannot be found.");
                return group;
            }
        }

        public SPGroup GetByID(int id)
        {
            SPGroup group = _groups().FirstOrDefault(g => g.ID == id);
            if (group == null)
                throw new SPException("Group cannot be found.");
            return group;
        }

        /// <summary>A new site group, its default user its first member.</summary>
        public void Add(string name, SPUser owner, SPUser defaultUser, string description)
        {
            _site.AddGroup(name, _web ?? _site.RootWeb, owner, defaultUser, description);
            _site.Farm.Save();
        }

        public void Remove(string name)
        {
            RemoveByID(this[name].ID);
        }

        /// <summary>The group leaves the site and every role assignment that names it.</summary>
        public void RemoveByID(int id)
        {
            SPGroup group = GetByID(id);
            _site.Groups.Remove(group);
            foreach (SPWeb web in _site.AllWebs)
                web.Assignments.RemoveAll(a => a.Member == group);
            _site.Farm.Save();
        }

        public IEnumerator<SPGroup> GetEnumerator() { return _groups().ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    [DataContract(IsReference = true)]
    public sealed class SPRoleDefinition
    {
        [DataMember] private int _id;
        [DataMember] private string _name;

        internal SPRoleDefinition(int id, string name)
        {
            _id = id;
            _name = name;
        }

        public int Id { get { return _id; } }
        public string Name { get { return _name; } }
    }

    public sealed class SPRoleDefinitionCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<SPRoleDefinition> _definitions;

        internal SPRoleDefinitionCollection(List<SPRoleDefinition> definitions) { _definitions = definitions; }

        public int Count { get { return _definitions.Count; } }

        public SPRoleDefinition this[string name]
        {
            get
            {
                SPRoleDefinition definition = _definitions.FirstOrDefault(d => d.Name == name);
                if (definition == null)
                    throw new SPException("Permission level cannot be found.");
                return definition;
            }
        }

        public IEnumerator<SPRoleDefinition> GetEnumerator() { return _definitions.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    [DataContract(IsReference = true)]
    public sealed class SPRoleAssignment
    {
        [DataMember] private SPPrincipal _member;
        [DataMember] internal List<SPRoleDefinition> Bindings = new List<SPRoleDefinition>();

        public SPRoleAssignment(SPPrincipal principal) { _member = principal; }

        public SPPrincipal Member { get { return _member; } }

        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get { return new SPRoleDefinitionBindingCollection(Bindings); } }

        internal SPRoleAssignment Copy()
        {
            SPRoleAssignment copy = new SPRoleAssignment(_member);
            copy.Bindings.AddRange(Bindings);
            return copy;
        }
    }

    public sealed class SPRoleDefinitionBindingCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<SPRoleDefinition> _bindings;

        internal SPRoleDefinitionBindingCollection(List<SPRoleDefinition> bindings) { _bindings = bindings; }

        public int Count { get { return _bindings.Count; } }

        public void Add(SPRoleDefinition roleDefinition)
        {
            if (!_bindings.Contains(roleDefinition))
                _bindings.Add(roleDefinition);
        }

        public IEnumerator<SPRoleDefinition> GetEnumerator() { return _bindings.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPRoleAssignmentCollection : IEnumerable<SPRoleAssignment>
    {
        private readonly SPWeb _web;

        internal SPRoleAssignmentCollection(SPWeb web) { _web = web; }

        public int Count { get { return _web.EffectiveAssignments.Count; } }

        /// <summary>Gives the principal the assignment's roles on this web; a web that inherits its permissions refuses.</summary>
        public void Add(SPRoleAssignment roleAssignment)
        {
            if (!_web.HasUniqueRoleAssignments)
                throw new SPException("This operation is not allowed on an object that inherits permissions.");
            SPRoleAssignment existing = _web.Assignments.FirstOrDefault(a => a.Member == roleAssignment.Member);
            if (existing == null)
                _web.Assignments.Add(roleAssignment.Copy());
            else
                foreach (SPRoleDefinition definition in roleAssignment.Bindings)
                    existing.RoleDefinitionBindings.Add(definition);
            _web.SiteData.Farm.Save();
        }

        public IEnumerator<SPRoleAssignment> GetEnumerator() { return _web.EffectiveAssignments.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
