/*
 * Builds a user record from an Active Directory search result by copying the account name, the
 * change and last-logon dates, and a map from each attribute name to its first value. The
 * constructor only sets empty defaults, and Populate fills the record.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;


namespace Catalyst.SharePoint.ActiveDirectory
{
    public class ADUser
    {
        public ADUser()
        {
            Id = Guid.Empty;
            UserName = string.Empty;
            Properties = new Dictionary<string, string>();
        }

        public object Id { get; set; }
        public string UserName { get; set; }       
        public DateTime LastUpdatedDate { get; set; }
        public DateTime LastActivityDate { get; set; }
        public Dictionary<string, string> Properties { get; set; }

        public void Populate(SearchResult sr)
        {
            // Replacing the dictionary keeps repeated Populate calls from mixing in attributes
            // left over from an earlier result.
            Properties = new Dictionary<string, string>();
            UserName = ADHelpers.GetPropertyFromResult(sr, "samaccountname");
            LastUpdatedDate = Convert.ToDateTime(ADHelpers.GetPropertyFromResult(sr, "whenchanged"));            
            LastActivityDate = ADHelpers.GetDateTimeFromWindowsFileDate(ADHelpers.GetPropertyFromResult(sr, "lastlogon"));                       
            using (DirectoryEntry entry = sr.GetDirectoryEntry())
            using (DirectorySearcher ds = new DirectorySearcher(entry))
            {                
                // A new search rooted at the user's own entry, with no properties listed to load,
                // returns all of its attributes, not only those present in sr.
                SearchResult result = ds.FindOne();
                ResultPropertyValueCollection pv;
                foreach (object o in result.Properties.PropertyNames)
                {
                    pv = result.Properties[o.ToString()];
                    // Attributes with no values are skipped, and for multi-valued attributes only
                    // the first value is kept, as a string.
                    if (pv.Count > 0)
                    {
                        Properties.Add(o.ToString(), pv[0].ToString());
                    }
                }
            }
        }                
    }
}
