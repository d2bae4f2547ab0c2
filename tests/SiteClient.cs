using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Catalyst.SharePoint.Tests
{
    /// <summary>
    /// A browser for the running site (start.sh): it keeps its cookies and posts a page's form with
    /// the values a browser would send, plus the fields given.
    /// </summary>
    public class SiteClient
    {
        public const string Site = "http://127.0.0.1:8080";
        public const string Harness = "/WebParts/TestHarness.aspx?Control=";

        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

        public HttpClient Http { get { return _http; } }
        public string Url { get; private set; }
        public string Html { get; private set; }

        public static string State
        {
            get { return Environment.GetEnvironmentVariable("SECURITY_STATE") ?? "/tmp/security"; }
        }

        public SiteClient Get(string path)
        {
            return Send(HttpMethod.Get, path.StartsWith("http") ? path : Site + path, null);
        }

        /// <summary>Posts the page's form: its inputs, checked boxes and selected options, then the fields given.</summary>
        public SiteClient Submit(params string[] fields)
        {
            Dictionary<string, string> data = FormValues(Html);
            for (int i = 0; i < fields.Length; i += 2)
                data[fields[i]] = fields[i + 1];
            // FormUrlEncodedContent refuses values past 65519 characters, which a long list's view state passes.
            string body = string.Join("&", data.Select(d => WebUtility.UrlEncode(d.Key) + "=" + WebUtility.UrlEncode(d.Value)));
            return Send(HttpMethod.Post, Url, body);
        }

        /// <summary>A postback that a link, or a control with AutoPostBack, raises.</summary>
        public SiteClient PostBack(string target, params string[] fields)
        {
            return Submit(new[] { "__EVENTTARGET", target }.Concat(fields).ToArray());
        }

        public SiteClient SignIn(string user, string password, string page = "/UserLogin.aspx")
        {
            return Get(page).Submit("logLogin$UserName", user, "logLogin$Password", password, "logLogin$LoginButton", "Log In");
        }

        /// <summary>A browser signed in as the site collection's administrator, the directory account bwhite.</summary>
        public static SiteClient AsAdmin()
        {
            return new SiteClient().SignIn("bwhite", "bwhite-Pass1!");
        }

        public static string NewName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>A new SQL account made through the sign-up control, signed in as the administrator.</summary>
        public static string SignUp(string prefix, string password = "Start-Pass1!")
        {
            string name = NewName(prefix);
            const string step = "CreateUsers$cuwUser$ctl02$";
            AsAdmin().Get(Harness + "CreateUsers").Submit(
                step + "UserName", name, step + "Password", password, step + "ConfirmPassword", password,
                step + "Email", name + "@client.example", step + "Question", "Colour?", step + "Answer", "blue",
                "CreateUsers$cuwUser$CustomNavigationTemplateContainerID0$StepNextButtonButton", "Create User");
            return name;
        }

        public IEnumerable<string> Captions
        {
            get { return Regex.Matches(Html, "class=\"caption-[a-z]+\"[^>]*>(.*?)</span>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value); }
        }

        /// <summary>The options of a drop-down list, text to value.</summary>
        public Dictionary<string, string> Options(string name)
        {
            Match select = Regex.Match(Html, "<select name=\"" + Regex.Escape(name) + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline);
            return Regex.Matches(select.Groups[1].Value, "<option[^>]*value=\"([^\"]*)\"[^>]*>([^<]*)</option>").Cast<Match>()
                .GroupBy(m => m.Groups[2].Value).ToDictionary(g => g.Key, g => g.First().Groups[1].Value);
        }

        /// <summary>The labels of a check box list's boxes.</summary>
        public IEnumerable<string> Boxes(string id)
        {
            return Regex.Matches(Html, "<label for=\"" + id + "_[0-9]+\">([^<]*)</label>").Cast<Match>().Select(m => m.Groups[1].Value);
        }

        /// <summary>The name and value a browser posts for the check box with this label.</summary>
        public string[] Check(string label)
        {
            Match box = Regex.Match(Html, "<input id=\"([^\"]+)\" type=\"checkbox\" name=\"([^\"]+)\"(?: value=\"([^\"]*)\")?[^>]*/><label for=\"\\1\">" + Regex.Escape(label) + "</label>");
            return new[] { box.Groups[2].Value, box.Groups[3].Success ? box.Groups[3].Value : "on" };
        }

        private SiteClient Send(HttpMethod method, string url, string form)
        {
            HttpResponseMessage response = Request(method, url, form);
            // Mono's host now and then fails a request that ends in Response.Redirect: with "Unable to reset
            // abort", or by crashing, until start.sh's loop starts it again. A browser's user would send it again.
            if ((int)response.StatusCode >= 502 || Html.Contains("Unable to reset abort"))
            {
                for (int i = 0; i < 100 && (int)_http.GetAsync(Site + "/UserLogin.aspx").Result.StatusCode != 200; i++)
                    System.Threading.Thread.Sleep(200);
                response = Request(method, url, form);
            }
            Url = response.RequestMessage.RequestUri.ToString();
            return this;
        }

        private HttpResponseMessage Request(HttpMethod method, string url, string form)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            if (form != null)
                request.Content = new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            HttpResponseMessage response = _http.SendAsync(request).Result;
            Html = response.Content.ReadAsStringAsync().Result;
            return response;
        }

        private static Dictionary<string, string> FormValues(string html)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
            {
                Dictionary<string, string> a = Regex.Matches(input.Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>()
                    .GroupBy(m => m.Groups[1].Value.ToLower()).ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Groups[2].Value));
                string type = a.ContainsKey("type") ? a["type"].ToLower() : "text";
                if (!a.ContainsKey("name") || type == "submit" || type == "button" || type == "image")
                    continue;
                if (type != "checkbox" && type != "radio")
                    data[a["name"]] = a.ContainsKey("value") ? a["value"] : string.Empty;
                else if (a.ContainsKey("checked"))
                    data[a["name"]] = a.ContainsKey("value") ? a["value"] : "on";
            }
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                MatchCollection options = Regex.Matches(select.Groups[2].Value, "<option([^>]*)value=\"([^\"]*)\"");
                Match chosen = options.Cast<Match>().FirstOrDefault(o => o.Groups[1].Value.Contains("selected")) ?? options.Cast<Match>().FirstOrDefault();
                if (chosen != null)
                    data[select.Groups[1].Value] = WebUtility.HtmlDecode(chosen.Groups[2].Value);
            }
            return data;
        }
    }

    /// <summary>The running site's stand-in farm, read from its file.</summary>
    public static class SiteFarm
    {
        public static SPSite Site
        {
            get
            {
                Environment.SetEnvironmentVariable("SHAREPOINT_FARM", Path.Combine(SiteClient.State, "farm.xml"));
                return SPFarm.Local.Services.GetValue<SPWebService>().WebApplications[0].Sites[0];
            }
        }

        public static SPWeb Web(string title)
        {
            return Site.AllWebs.FirstOrDefault(w => w.Title == title);
        }

        public static bool InGroup(string group, string user)
        {
            SPGroup found = Site.RootWeb.SiteGroups.FirstOrDefault(g => g.Name == group);
            return found != null && found.Users.Any(u => string.Equals(u.LoginName, "HybridProvider:" + user, StringComparison.OrdinalIgnoreCase));
        }
    }
}
