/*
 * Streams a JPEG thumbnail of one picture from the configured library. Page_Load reads ImageURL,
 * ImageWidth and ImageHeight from the query string, and each size defaults to 400 when absent. It
 * then walks the library items and compares each against ImageURL, building the item URL the same
 * way PictureControl does. On the first match it decodes the file, scales it to the requested size
 * and writes it to the response; if nothing matches, no image is written.
 */
using System;
using System.IO;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using Microsoft.SharePoint;

namespace Catalyst.SharePoint.Web
{
    public partial class PictureResizer : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // An empty value, a missing value or the literal text "undefined" all count as no
                // picture.
                if (string.IsNullOrEmpty(Request.QueryString["ImageURL"]) || Request.QueryString["ImageURL"].Equals("undefined"))
                {
                    //If the picture URL is not valid, end the response with no text.
                    Response.End();
                }

                // A missing parameter gives 400, but a non-numeric or empty value makes Convert
                // throw; for example, ImageWidth=120 with no height yields 120 by 400.
                int wid = Request.QueryString["ImageWidth"] == null ? 400 : Convert.ToInt32(Request.QueryString["ImageWidth"]);
                int hei = Request.QueryString["ImageHeight"] == null ? 400 : Convert.ToInt32(Request.QueryString["ImageHeight"]);
                string imageURL = Request.QueryString["ImageURL"];

                using (SPSite osite = new SPSite(SPContext.Current.Site.ID))
                {
                    osite.AllowUnsafeUpdates = true;

                    using (SPWeb oweb = osite.RootWeb)
                    {
                        oweb.AllowUnsafeUpdates = true;

                        SPList pictureLibrary = oweb.Lists[new Guid(ConfigurationManager.AppSettings["HybridProvider_PictureLibraryGUID"])];

                        foreach (SPListItem item in pictureLibrary.Items)
                        {
                            // The match is an exact, case-sensitive string comparison against the
                            // full URL.
                            if (imageURL.Equals(string.Format("{0}/{1}", oweb.Url, item.Url)))
                            {
                                using (Stream stream = item.File.OpenBinaryStream())
                                using (Image img = Image.FromStream(stream))
                                {
                                    Response.ContentType = "image/jpeg";

                                    // GetThumbnailImage needs an abort callback, and Abort below
                                    // never cancels. It scales to exactly the given width and
                                    // height without keeping the aspect ratio.
                                    Image.GetThumbnailImageAbort cb = new Image.GetThumbnailImageAbort(Abort);

                                    //save the image, then get rid of the thumbnail
                                    using (Image thumbnail = img.GetThumbnailImage(wid, hei, cb, IntPtr.Zero))
                                        thumbnail.Save(Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                                }
                                // Stops after the first matching item, so only one image is
                                // written.
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception and rethrows it with its stack trace intact.
                EventLog.WriteEntry("Hybrid Profiler - PictureResizer.asmx - LoadAllPicutres", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Matches the GetThumbnailImageAbort delegate signature.
        /// </summary>
        public bool Abort()
        {
            //always return false, as we don't ever want an image to abort
            return false;
        }
    }
}
