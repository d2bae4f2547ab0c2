// Stand-in for SharePoint's lists (Microsoft.SharePoint): a library's items are the files in its own
// folder of the stand-in farm; the user information list shows the site users.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, PictureLibrary = 109 }

    [DataContract(IsReference = true)]
    public sealed class SPList
    {
        [DataMember] private Guid _id = Guid.NewGuid();
        [DataMember] private SPWeb _web;
        [DataMember] private string _title;
        [DataMember] private string _description;
        [DataMember] private SPListTemplateType _template;
        [DataMember] private bool _onQuickLaunch;
        private readonly bool _userInfo;

        internal SPList(SPWeb web, string title, string description, SPListTemplateType template)
        {
            _web = web;
            _title = title;
            _description = description;
            _template = template;
        }

        /// <summary>The user information list of the web's site collection.</summary>
        internal SPList(SPWeb web) : this(web, "User Information List", string.Empty, SPListTemplateType.GenericList)
        {
            _userInfo = true;
        }

        public Guid ID { get { return _id; } }
        public string Title { get { return _title; } }
        public string Description { get { return _description; } }
        public SPListTemplateType BaseTemplate { get { return _template; } }
        public bool OnQuickLaunch { get { return _onQuickLaunch; } set { _onQuickLaunch = value; } }
        public string DefaultViewUrl { get { return string.Format("{0}/{1}/Forms/AllItems.aspx", _web.ServerRelativeUrl.TrimEnd('/'), _title); } }

        /// <summary>The folder on disk that holds this library's files.</summary>
        public string FolderPath { get { return Path.Combine(_web.SiteData.Farm.RootPath, "content", _id.ToString()); } }

        public SPListItemCollection Items
        {
            get
            {
                if (_userInfo)
                    return new SPListItemCollection(_web.SiteData.Users.Select(u => new SPListItem(u)).ToList());
                Directory.CreateDirectory(FolderPath);
                // Item IDs here are just positions in the ordinal order of file names, worked out
                // again on each read, so adding or deleting a file renumbers the files after it,
                // unlike SharePoint, where an item keeps its ID and IDs are not reused.
                return new SPListItemCollection(Directory.GetFiles(FolderPath).OrderBy(f => f, StringComparer.Ordinal)
                    .Select((f, i) => new SPListItem(i + 1, _title, f)).ToList());
            }
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = Items.FirstOrDefault(i => i.ID == id);
            if (item == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        public void Update() { _web.SiteData.Farm.Save(); }
    }

    public sealed class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly List<SPListItem> _items;

        internal SPListItemCollection(List<SPListItem> items) { _items = items; }

        public int Count { get { return _items.Count; } }

        public IEnumerator<SPListItem> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPListItem
    {
        private readonly SPUser _user;

        internal SPListItem(int id, string listTitle, string file)
        {
            ID = id;
            Name = Path.GetFileName(file);
            Url = listTitle + "/" + Name;
            File = new SPFile(file);
        }

        internal SPListItem(SPUser user)
        {
            _user = user;
            ID = user.ID;
            Name = user.LoginName;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public string Url { get; private set; }
        public SPFile File { get; private set; }

        /// <summary>A user's item shows Account, Title, EMail and Notes from the user, other fields as stored.</summary>
        public object this[string fieldName]
        {
            get
            {
                // Fields come only from a user, so on an item built from a file this getter and
                // the setter, like Update, fail on the null user, unlike SharePoint, where a
                // document item has its own fields to read, write and update.
                switch (fieldName)
                {
                    case "Account": return _user.LoginName;
                    case "Title": return _user.Name;
                    case "EMail": return _user.Email;
                    case "Notes": return _user.Notes;
                    default: return _user.Fields.ContainsKey(fieldName) ? _user.Fields[fieldName] : null;
                }
            }
            set
            {
                switch (fieldName)
                {
                    case "Account": throw new ArgumentException("The field Account is read-only.");
                    case "Title": _user.Name = Convert.ToString(value); break;
                    case "EMail": _user.Email = Convert.ToString(value); break;
                    case "Notes": _user.Notes = Convert.ToString(value); break;
                    default: _user.Fields[fieldName] = value; break;
                }
            }
        }

        public void Update() { _user.SiteData.Farm.Save(); }
    }

    public sealed class SPFile
    {
        private readonly string _path;

        internal SPFile(string path) { _path = path; }

        public string Name { get { return Path.GetFileName(_path); } }

        public Stream OpenBinaryStream() { return System.IO.File.OpenRead(_path); }
    }

    public sealed class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb _web;

        internal SPListCollection(SPWeb web) { _web = web; }

        public int Count { get { return _web.ListData.Count; } }

        public SPList this[Guid id]
        {
            get
            {
                SPList list = _web.ListData.FirstOrDefault(l => l.ID == id);
                if (list == null)
                    throw new SPException("List does not exist.");
                return list;
            }
        }

        public SPList this[string title]
        {
            get
            {
                SPList list = _web.ListData.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
                if (list == null)
                    throw new ArgumentException("Value does not fall within the expected range.");
                return list;
            }
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            if (_web.ListData.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
                throw new SPException(string.Format("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title."));
            SPList list = new SPList(_web, title, description, templateType);
            _web.ListData.Add(list);
            _web.SiteData.Farm.Save();
            return list.ID;
        }

        /// <summary>Deletes the list with all its files.</summary>
        public void Delete(Guid id)
        {
            SPList list = this[id];
            if (Directory.Exists(list.FolderPath))
                Directory.Delete(list.FolderPath, true);
            _web.ListData.Remove(list);
            _web.SiteData.Farm.Save();
        }

        public IEnumerator<SPList> GetEnumerator() { return _web.ListData.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
