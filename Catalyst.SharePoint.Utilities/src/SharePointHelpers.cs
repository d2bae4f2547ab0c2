using System;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace Catalyst.SharePoint.Utilities
{
    /// <summary>
    /// The current site collection and its webs, opened afresh for each call (callers dispose what
    /// they get), and captions for the screens' messages.
    /// </summary>
    public static class SharePointHelpers
    {
        public enum CaptionType
        {
            Information,
            Warning,
            Error,
            Success,
            Completion
        }

        public static SPSite NewSite()
        {
            return new SPSite(SPContext.Current.Site.ID);
        }

        public static SPWeb GetRootWeb()
        {
            return NewSite().RootWeb;
        }

        public static SPWebCollection GetAllWebs()
        {
            return NewSite().AllWebs;
        }

        public static SPWeb GetWeb(Guid id)
        {
            return NewSite().OpenWeb(id);
        }

        /// <summary>
        /// The text as a caption coloured by its type; it may hold markup (a link to a new site),
        /// so callers encode what came from outside.
        /// </summary>
        public static string SetText(string text, CaptionType type)
        {
            string colour;
            switch (type)
            {
                case CaptionType.Error: colour = "#c00000"; break;
                case CaptionType.Warning: colour = "#c06000"; break;
                case CaptionType.Success:
                case CaptionType.Completion: colour = "#008000"; break;
                default: colour = "#000080"; break;
            }
            return string.Format("<span class=\"caption-{0}\" style=\"color:{1}\">{2}</span>", type.ToString().ToLower(), colour, text);
        }

        /// <summary>
        /// A web's address name from its title, without the characters SharePoint refuses there.
        /// </summary>
        public static string GetWebUrlName(string title)
        {
            return Regex.Replace(title, "[~\"#%&*:<>?/\\\\{|}.\\s]", string.Empty);
        }

        /// <summary>
        /// "FirstName" gives "First Name".
        /// </summary>
        public static string ConvertFromCamelCase(string name)
        {
            return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
    }
}
