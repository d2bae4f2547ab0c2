/*
 * Serves the pictures of one picture library, chosen by a GUID in the app settings, to script
 * callers as a web service. LoadAllPictures opens the current site's root web, walks every item of
 * that library and returns each as a Picture, always led by a "(No Picture)" entry.
 * GetPictureLibraryURL opens the site collection named in the app settings instead and returns the
 * address of the library's default view. Both methods write any exception to the event log and
 * rethrow it.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Configuration;
using System.Diagnostics;
using Microsoft.SharePoint;
using System.Web.Script.Services;

namespace Catalyst.SharePoint.Web
{
    /// <summary>
    /// Lists the pictures of the configured picture library.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ScriptService]
    public class PictureControl : WebService
    {        
        [WebMethod]
        public Picture[] LoadAllPictures()
        {
            try
            {
                List<Picture> pictures = new List<Picture>();

                #region Load All Pictures

                ///
                /// Default no picture
                /// 
                Picture initialPic = new Picture();
                // ID 0 marks the placeholder, since SharePoint list item IDs start at 1 and so
                // never clash with it.
                initialPic.ID = 0;
                initialPic.Name = "(No Picture)";
                initialPic.URL = string.Empty;
                pictures.Add(initialPic);

                // Opening the site by the current context's ID gives a new SPSite that the using
                // block disposes.
                using (SPSite osite = new SPSite(SPContext.Current.Site.ID))
                {
                    osite.AllowUnsafeUpdates = true;

                    using (SPWeb oweb = osite.RootWeb)
                    {
                        oweb.AllowUnsafeUpdates = true;

                        // The Guid constructor throws when the setting is missing or malformed,
                        // and the catch below logs that and rethrows.
                        SPList pictureLibrary = oweb.Lists[new Guid(ConfigurationManager.AppSettings["HybridProvider_PictureLibraryGUID"])];

                        foreach (SPListItem item in pictureLibrary.Items)
                        {
                            Picture next = new Picture();
                            next.ID = item.ID;
                            next.Name = item.Name;
                            // The web URL and the item's relative URL are joined with a slash;
                            // PictureResizer rebuilds URLs in this same format to find an item, so
                            // both must change together.
                            next.URL = string.Format("{0}/{1}", oweb.Url, item.Url);
                            pictures.Add(next);
                        }
                    }
                }

                #endregion

                return pictures.ToArray();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Hybrid Profiler - PictureControl.asmx - LoadAllPicutres", ex.ToString());
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        [WebMethod]
        public string GetPictureLibraryURL()
        {
            try
            {
                string siteCollectionName = ConfigurationManager.AppSettings["HybridProvider_ApplicationName"];

                #region Load All Pictures

                using (SPSite osite = new SPSite(siteCollectionName))
                {
                    using (SPWeb oweb = osite.RootWeb)
                    {
                        SPList pictureLibrary = oweb.Lists[new Guid(ConfigurationManager.AppSettings["HybridProvider_PictureLibraryGUID"])];

                        // The default view URL is appended straight to the configured site
                        // collection name, with no slash added between them.
                        return string.Format("{0}{1}", siteCollectionName, pictureLibrary.DefaultViewUrl);
                    }
                }

                #endregion
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Hybrid Profiler - PictureControl.asmx - LoadAllPicutres", ex.ToString());
                throw;
            }
        }
    }

    /// <SUMMARY>
    /// A struct for storing the basic elements of an picture.
    /// </SUMMARY>
    public struct Picture
    {
        /// <summary>
        /// Holds the list item ID, or 0 for the placeholder.
        /// </summary>
        public int ID;
        public string Name;
        public string URL;
    }
}
