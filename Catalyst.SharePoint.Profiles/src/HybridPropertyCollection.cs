using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;

namespace Catalyst.SharePoint.Profiles
{
    /// <summary>
    /// Settings property collection with positional access and splitting into SQL and directory
    /// subsets.
    /// </summary>
    public class HybridPropertyCollection : SettingsPropertyCollection
    {
        /// <summary>
        /// Basic Constructor for the HybridPropertyCollection
        /// </summary>
        public HybridPropertyCollection() : base()
        {
            
        }

        /// <summary>
        /// Constructor that takes SettingsPropertyCollection
        /// </summary>
        public HybridPropertyCollection(SettingsPropertyCollection spc) : base()
        {
            foreach (SettingsProperty prop in spc)
            {
                this.Add(prop);
            }
        }

        /// <summary>
        /// Allows a user to access the collection by either index or name, even
        /// though the collection does not have explicit support.
        /// </summary>
        public new SettingsProperty this[int index]
        {
            get
            {
                // Valid indexes run from 0 to Count-1.
                if (index < 0 || index > this.Count - 1)
                {
                    throw new IndexOutOfRangeException();
                }

                int i = 0;
                System.Collections.IEnumerator e = this.GetEnumerator();

                // Walks the enumerator index+1 times, so each access is linear and a full loop is
                // quadratic.
                do
                {
                    e.MoveNext();
                    i++;
                } while (i <= index);

                return (SettingsProperty)e.Current;
            }
        }

        /// <summary>
        /// Converts the collection into a list of ONLY SQL-applicable or ONLY AD-applicable properties
        /// </summary>
        /// <returns>A list of SettingsProperty</returns>
        public HybridPropertyCollection GetSQLorADProperties(bool trueForSQLPropertiesFalseForADProperties)
        {
            HybridPropertyCollection sqlProps = new HybridPropertyCollection();
            for (int i = 0; i < this.Count; i++)
            {
                // SQL set: properties with no IsSQL attribute or with IsSQL true.
                if (trueForSQLPropertiesFalseForADProperties)
                {
                    if (!this[i].Attributes.ContainsKey("IsSQL"))
                    {
                        sqlProps.Add(this[i]);
                    }
                    else if (this[i].Attributes.ContainsKey("IsSQL") && Convert.ToBoolean(this[i].Attributes["IsSQL"]))
                    {
                        sqlProps.Add(this[i]);
                    }
                }
                else
                {
                    // Directory set: only properties explicitly flagged IsSQL false; a value that
                    // is not a boolean makes Convert throw.
                    if (this[i].Attributes.ContainsKey("IsSQL") && !Convert.ToBoolean(this[i].Attributes["IsSQL"]))
                    {
                        sqlProps.Add(this[i]);
                    }
                }
            }
            return sqlProps;
        }

        /// <summary>
        /// Converts the collection into a string array of the names of all properties in the collection.
        /// </summary>
        /// <returns>A string[] of element names</returns>
        public string[] GetPropertyNames()
        {
            List<string> result = new List<string>();
            foreach (SettingsProperty settings in this)
            {
                result.Add(settings.Name);
            }
            return result.ToArray();
        }
    }
}
