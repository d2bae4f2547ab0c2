/*
 * Drives the site's account and site-administration screens end to end through SiteClient
 * sessions, then checks each result on the returned page and also directly in the farm through
 * SiteFarm. Most tests first make fresh names with SignUp and NewName so that runs and tests do
 * not collide. They then chain Get, PostBack and Submit calls on one admin session, each acting on
 * the page the previous call left behind. Form field names are a control prefix constant plus a
 * child id, and mail checks read the files in the mail folder under SiteClient.State.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Xunit;

namespace Catalyst.SharePoint.Tests
{
    /// <summary>Each screen of the running site (start.sh), used over HTTP as a person would.</summary>
    public class SiteTests
    {
        /// <summary>A client site made with the Create Connect Site control, with one consultant and the clients given (Contribute).</summary>
        private static SiteClient CreateClientSite(SiteClient admin, string title, params string[] clients)
        {
            // Every field name below is this prefix plus a child control id of the
            // CreateConnectSite control.
            const string c = "CreateConnectSite$";
            // The first postback sets the client name and adds one consultant with Full Control,
            // and each client is then added by its own postback. Nothing is created yet: the
            // caller must still submit btnCreateSite on the returned session, which is still on
            // the page left by the last postback.
            admin.Get(SiteClient.Harness + "CreateConnectSite")
                .PostBack(c + "lnkAddConsultant", c + "txtClientName", title, c + "ddlConsultants", "jsmith@example.com", c + "ddlConsultantPermissions", "Full Control");
            // With no clients given, the loop is skipped and the staged site has only the
            // consultant.
            foreach (string client in clients)
                admin.PostBack(c + "lnkAddClient", c + "ddlClients", client + "@client.example", c + "ddlClientPermissions", "Contribute");
            return admin;
        }

        [Fact]
        public void SignInAcceptsEitherStoreOnBothPagesAndRefusesAWrongPassword()
        {
            // The new signed-up account stands for the SQL store, and the fixed account with its
            // own password stands for the directory store.
            string client = SiteClient.SignUp("sign");

            // A successful sign-in lands on default.aspx, and the SQL account's page shows its
            // name with the HybridProvider: prefix.
            Assert.EndsWith("/default.aspx", new SiteClient().SignIn("jsmith", "jsmith-Pass1!").Url);
            Assert.Contains("HybridProvider:" + client, new SiteClient().SignIn(client, "Start-Pass1!").Html);
            // Another account's password is refused, so the session stays on UserLogin.aspx and
            // shows the failure text.
            SiteClient refused = new SiteClient().SignIn("jsmith", "mjones-Pass1!");
            Assert.EndsWith("/UserLogin.aspx", refused.Url);
            Assert.Contains("Your login attempt was not successful", refused.Html);

            // The same checks are repeated through the login page under /WebParts.
            SiteClient webParts = new SiteClient().SignIn(client, "Start-Pass1!", "/WebParts/UserLogin.aspx");
            Assert.Contains("HybridProvider:" + client, webParts.Get("/default.aspx").Html);
            // A failed sign-in there leaves no session, so default.aspx redirects back to the
            // login page with the escaped ReturnUrl. The comparison ignores case so that either
            // casing of the escape matches.
            Assert.EndsWith("/UserLogin.aspx?ReturnUrl=%2fdefault.aspx", new SiteClient().SignIn(client, "Wrong-Pass1!", "/WebParts/UserLogin.aspx").Get("/default.aspx").Url, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void ForgotPasswordMailsANewPassword()
        {
            string client = SiteClient.SignUp("forgot");
            // The forgot-password flow has two steps under this prefix: the user name step (ctl00)
            // and then the question step (ctl01).
            const string p = "fpRetreivePassword$prForgotPassword$";
            SiteClient page = new SiteClient().Get("/WebParts/UserLogin.aspx")
                .Submit(p + "ctl00$UserName", client, p + "ctl00$SubmitButton", "Submit");
            // The question shown must be the one stored for this account, and blue is the answer
            // that unlocks it.
            Assert.Contains("Colour?", page.Html);
            page.Submit(p + "ctl01$Answer", "blue", p + "ctl01$SubmitButton", "Submit");
            Assert.Contains("Your password has been sent to you.", page.Html);

            // Single needs exactly one mail addressed to this account, and the unique signed-up
            // name keeps mails from other tests out of the match.
            string mail = Directory.GetFiles(Path.Combine(SiteClient.State, "mail")).Select(File.ReadAllText).Single(m => m.Contains("To: " + client + "@client.example"));
            // The new password is cut from the mail body between "site is: " and the closing
            // paragraph tag, then proven by signing in with it.
            string password = Regex.Match(mail, "site is: (.*)</p>").Groups[1].Value;
            Assert.EndsWith("/default.aspx", new SiteClient().SignIn(client, password).Url);
        }

        [Fact]
        public void ChangePasswordLetsTheNewOneSignIn()
        {
            string client = SiteClient.SignUp("change");
            // This prefix is the nested naming path of the ChangePassword control's template
            // container.
            const string c = "ChangePassword$cpChangePassword$ChangePasswordContainerID$";
            SiteClient page = new SiteClient().SignIn(client, "Start-Pass1!").Get(SiteClient.Harness + "ChangePassword")
                .Submit(c + "CurrentPassword", "Start-Pass1!", c + "NewPassword", "Next-Pass2!", c + "ConfirmNewPassword", "Next-Pass2!", c + "ChangePasswordPushButton", "Change Password");

            Assert.Contains("Your password has been changed!", page.Html);
            // The new password must work and the old one must fail, which leaves the session on
            // the login page.
            Assert.EndsWith("/default.aspx", new SiteClient().SignIn(client, "Next-Pass2!").Url);
            Assert.EndsWith("/UserLogin.aspx", new SiteClient().SignIn(client, "Start-Pass1!").Url);
        }

        [Fact]
        public void SignUpMakesASqlAccountInEveryoneAndClients()
        {
            string client = SiteClient.SignUp("signup");

            // Memberships are read straight from the farm rather than from a page.
            Assert.True(SiteFarm.InGroup("Everyone", client));
            Assert.True(SiteFarm.InGroup("Clients", client));
            // A client sign-up must not land in the Employees group.
            Assert.False(SiteFarm.InGroup("Employees", client));
            Assert.EndsWith("/default.aspx", new SiteClient().SignIn(client, "Start-Pass1!").Url);
        }

        [Fact]
        public void CreateUserAddsNewAndExistingAccountsToASiteAndResetsAClientsPassword()
        {
            string site = SiteClient.NewName("Create");
            string client = SiteClient.SignUp("existing");
            // The site starts with one client, the existing account, and the admin session is left
            // on the page that follows site creation.
            SiteClient admin = CreateClientSite(SiteClient.AsAdmin(), site, client).Submit("CreateConnectSite$btnCreateSite", "Create Site");
            const string c = "CreateUser$";

            string newcomer = SiteClient.NewName("new");
            // Ticking chkCreateNewUser posts back so the new-user fields appear; submitting them
            // empty first checks the required-name message.
            admin.Get(SiteClient.Harness + "CreateUser").PostBack(c + "chkCreateNewUser", c + "chkCreateNewUser", "on");
            admin.Submit(c + "btnCreateUser", "Create User");
            Assert.Contains("Please enter the User Name.", admin.Captions);
            // The site is chosen by the option ddlSites lists under its title. A new account given
            // Read must end up in the site's Read and Everyone groups and in Clients.
            admin.Submit(c + "txtUserName", newcomer, c + "txtPassword", "New-Pass1!", c + "txtConfirmPassword", "New-Pass1!",
                c + "txtEmail", newcomer + "@client.example", c + "txtSecretQuestion", "Pet?", c + "txtSecretAnswer", "cat",
                c + "ddlSites", admin.Options(c + "ddlSites")[site], c + "ddlPermissions", "Read", c + "btnCreateUser", "Create User");
            Assert.Contains(newcomer + " has been added to " + site + " with Read permissions.", admin.Captions);
            Assert.True(SiteFarm.InGroup(site + "_Read", newcomer));
            Assert.True(SiteFarm.InGroup(site + "_Everyone", newcomer));
            Assert.True(SiteFarm.InGroup("Clients", newcomer));

            // Without chkCreateNewUser the page updates an existing directory consultant, shown by
            // the "Update User" button. The consultant joins the site's Design group and
            // Employees.
            admin.Get(SiteClient.Harness + "CreateUser").Submit(c + "ddlConsultants", "mjones@example.com", c + "ddlSites", admin.Options(c + "ddlSites")[site],
                c + "ddlPermissions", "Design", c + "btnCreateUser", "Update User");
            Assert.True(SiteFarm.InGroup(site + "_Design", "mjones"));
            Assert.True(SiteFarm.InGroup("Employees", "mjones"));

            // Switching the UserType radio to clients posts back to show the client list and the
            // reset fields. The stored answer is typed into txtSecretQuestionReset.
            admin.Get(SiteClient.Harness + "CreateUser").PostBack(c + "rdoClients", c + "UserType", "rdoClients");
            admin.Submit(c + "ddlClients", client + "@client.example", c + "txtSecretQuestionReset", "blue", c + "btnResetPassword", "Reset Password");
            // The label shows the password as it is, unencoded.
            string password = Regex.Match(admin.Html, "New Password: (.*?)</span>").Groups[1].Value;
            // The password read from the label must sign the client in.
            Assert.EndsWith("/default.aspx", new SiteClient().SignIn(client, password).Url);
        }

        [Fact]
        public void ResetPasswordSetsAPasswordWithAndWithoutMail()
        {
            string quiet = SiteClient.SignUp("quiet");
            string mailed = SiteClient.SignUp("mailed");
            const string c = "ResetPassword$";
            SiteClient admin = SiteClient.AsAdmin().Get(SiteClient.Harness + "ResetPassword");

            // An empty password must give the validation message and change nothing.
            admin.Submit(c + "ddlUsers", quiet + "@client.example", c + "txtPassword", string.Empty, c + "btnOK", "OK");
            Assert.Contains("Please specify a Password.", admin.Captions);
            // After the failed submit the account is still listed exactly once in the page's
            // options.
            Assert.Single(Regex.Matches(admin.Html, ">" + quiet + "</option>").Cast<Match>());
            admin.Submit(c + "ddlUsers", quiet + "@client.example", c + "txtPassword", "Quiet-Pass2!", c + "btnOK", "OK");
            Assert.Contains("The password for " + quiet + " was successfully changed.", admin.Captions);
            // Only this reset ticks chkEmail, so only this account should get a mail carrying its
            // new password.
            admin.Submit(c + "ddlUsers", mailed + "@client.example", c + "txtPassword", "Mailed-Pass3!", c + "chkEmail", "on", c + "btnOK", "OK");

            Assert.EndsWith("/default.aspx", new SiteClient().SignIn(quiet, "Quiet-Pass2!").Url);
            Assert.EndsWith("/default.aspx", new SiteClient().SignIn(mailed, "Mailed-Pass3!").Url);
            // The mailed account must have a mail containing its new password, and the quiet
            // account must have no mail at all.
            string[] mails = Directory.GetFiles(Path.Combine(SiteClient.State, "mail")).Select(File.ReadAllText).ToArray();
            Assert.Contains(mails, m => m.Contains("To: " + mailed + "@client.example") && m.Contains("Mailed-Pass3!"));
            Assert.DoesNotContain(mails, m => m.Contains("To: " + quiet + "@client.example"));
        }

        [Fact]
        public void RemoveUserTakesAClientOutOfGroupsAndDeletesTheAccount()
        {
            string site = SiteClient.NewName("Remove");
            string client = SiteClient.SignUp("leaving");
            SiteClient admin = CreateClientSite(SiteClient.AsAdmin(), site, client).Submit("CreateConnectSite$btnCreateSite", "Create Site");
            const string r = "RemoveUser$";

            // Each choice posts back: first the client user type, then the client. This fills
            // cblGroups with the groups the account holds from site creation, Contribute and the
            // site's Everyone group.
            admin.Get(SiteClient.Harness + "RemoveUser").PostBack(r + "rdoClients", r + "UserType", "rdoClients");
            admin.PostBack(r + "ddlClients", r + "ddlClients", client + "@client.example");
            Assert.Equal(new[] { site + "_Contribute", site + "_Everyone" }, admin.Boxes("RemoveUser_cblGroups").OrderBy(g => g));
            // Check returns the form fields that tick the named box, and the button pair is
            // appended so that one submit carries both. Only Contribute is ticked, so Everyone
            // must stay.
            admin.Submit(admin.Check(site + "_Contribute").Concat(new[] { r + "btnRemoveFromGroups", "Remove From Groups" }).ToArray());
            Assert.False(SiteFarm.InGroup(site + "_Contribute", client));
            Assert.True(SiteFarm.InGroup(site + "_Everyone", client));

            // Deleting the account drops it from the remaining Everyone group and stops it from
            // signing in.
            admin.Submit(r + "btnDeleteUser", "Delete User");
            Assert.Contains(client + " has been deleted.", admin.Captions);
            Assert.False(SiteFarm.InGroup(site + "_Everyone", client));
            Assert.EndsWith("/UserLogin.aspx", new SiteClient().SignIn(client, "Start-Pass1!").Url);
        }

        [Fact]
        public void CreateConnectSiteMakesAClientSiteWithItsGroupsAndAProjectSite()
        {
            string plain = SiteClient.NewName("Plain");
            string withProject = SiteClient.NewName("Project");
            string client = SiteClient.SignUp("member");
            // Submitting with no client name must give the validation message.
            SiteClient admin = SiteClient.AsAdmin().Get(SiteClient.Harness + "CreateConnectSite").Submit("CreateConnectSite$btnCreateSite", "Create Site");
            Assert.Contains("Please enter a name for the Client.", admin.Captions);

            CreateClientSite(admin, plain, client).Submit("CreateConnectSite$btnCreateSite", "Create Site");
            SPWeb web = SiteFarm.Web(plain);
            // The caption links the new web's URL under the site title, followed by two spaces;
            // the check compares that exact text.
            Assert.Contains("<a href='" + web.Url + "'>" + plain + "</a>  ", admin.Captions);
            // The message's markup comes from the created sites, never from the address.
            Assert.DoesNotContain("<b>shown</b>", admin.Get(SiteClient.Harness + "CreateConnectSite&CreateText=%3Cb%3Eshown%3C%2Fb%3E").Html);
            Assert.True(web.HasUniqueRoleAssignments);
            // Each group is named "<site>_<level>", and the Substring strips the title and the
            // underscore, so "Plain1a2b3c4d_Read" becomes "Read". Five groups are expected, and
            // the site has no sub sites because no project was asked for.
            Assert.Equal(new[] { "Contribute", "Design", "Everyone", "Full Control", "Read" }, web.Groups.Select(g => g.Name.Substring(plain.Length + 1)).OrderBy(g => g));
            Assert.True(SiteFarm.InGroup(plain + "_Full Control", "jsmith"));
            Assert.True(SiteFarm.InGroup(plain + "_Contribute", client));
            Assert.Empty(web.Webs);

            // Ticking chkProject posts back so the project fields appear.
            CreateClientSite(admin, withProject, client).PostBack("CreateConnectSite$chkProject", "CreateConnectSite$chkProject", "on");
            // The project title has a non-ASCII letter, which must survive in the web title and in
            // the group names built from it.
            string launch = SiteClient.NewName("Lancé");
            // With chkInheritPermissions on, the project's groups take the client site's members,
            // so the client appears in the project's Contribute group.
            admin.Submit("CreateConnectSite$txtProjectName", launch, "CreateConnectSite$chkInheritPermissions", "on", "CreateConnectSite$btnCreateSite", "Create Site");
            SPWeb project = SiteFarm.Web(withProject).Webs.Single();
            Assert.Equal(launch, project.Title);
            Assert.True(SiteFarm.InGroup(launch + "_Contribute", client));
            Assert.Contains(project.Groups, g => g.Name == launch + "_Everyone");

            // A client whose account went away is reported, with the site that was made.
            string failing = SiteClient.NewName("Failing");
            string gone = SiteClient.SignUp("gone");
            CreateClientSite(admin, failing, gone);
            // The account is removed only after it was staged, so the create step meets a client
            // that no longer exists.
            Utilities.ProviderHelpers.NewProvider().DeleteUser(gone, true);
            admin.Submit("CreateConnectSite$btnCreateSite", "Create Site");
            // The report must name the failed client and still link the site that was created.
            Assert.Contains(admin.Captions, m => m.StartsWith("Unable to add user: " + gone));
            Assert.Contains(admin.Captions, m => m.Contains(">" + failing + "</a>"));
        }

        [Fact]
        public void DeleteConnectSiteRemovesTheSiteItsSubSitesAndTheirGroups()
        {
            string site = SiteClient.NewName("Gone");
            // This site has no clients, only a project sub site.
            SiteClient admin = CreateClientSite(SiteClient.AsAdmin(), site).PostBack("CreateConnectSite$chkProject", "CreateConnectSite$chkProject", "on");
            string project = SiteClient.NewName("Sub");
            admin.Submit("CreateConnectSite$txtProjectName", project, "CreateConnectSite$chkInheritPermissions", "on", "CreateConnectSite$btnCreateSite", "Create Site");
            Assert.NotNull(SiteFarm.Web(project));

            // Deleting the client site must remove its sub site too, and every root site group
            // prefixed with either name.
            admin.Get(SiteClient.Harness + "DeleteConnectSite").Submit("DeleteConnectSite$ddlDeleteSites", admin.Options("DeleteConnectSite$ddlDeleteSites")[site], "DeleteConnectSite$btnDeleteSite", "Delete Site");
            Assert.Contains("The site(s) have successfully been deleted.", admin.Captions);
            Assert.Null(SiteFarm.Web(site));
            Assert.Null(SiteFarm.Web(project));
            Assert.DoesNotContain(SiteFarm.Site.RootWeb.SiteGroups, g => g.Name.StartsWith(site + "_") || g.Name.StartsWith(project + "_"));
        }

        [Fact]
        public void ManageProjectsCreatesProjectsAndChangesTheirUsers()
        {
            string site = SiteClient.NewName("Manage");
            string fay = SiteClient.SignUp("fay");
            string gus = SiteClient.SignUp("gus");
            SiteClient admin = CreateClientSite(SiteClient.AsAdmin(), site, fay, gus).Submit("CreateConnectSite$btnCreateSite", "Create Site");
            const string m = "ManageProjects$";
            string chosen = SiteClient.NewName("Chosen");
            string inherited = SiteClient.NewName("Inherited");

            // Each pass starts with a fresh Get and picks the client site by postback, because the
            // project controls depend on that choice.
            admin.Get(SiteClient.Harness + "ManageProjects").PostBack(m + "ddlClients", m + "ddlClients", admin.Options(m + "ddlClients")[site]);
            admin.PostBack(m + "chkCreateNewProject", m + "chkCreateNewProject", "on");
            // lnkAddUser only stages the user and permission on the page; nothing is saved until
            // btnUpdateSite.
            admin.PostBack(m + "lnkAddUser", m + "ddlUsers", fay + "@client.example", m + "ddlPermissions", "Design");
            admin.Submit(m + "txtProjectName", chosen, m + "btnUpdateSite", "Update Site");
            Assert.True(SiteFarm.InGroup(chosen + "_Design", fay));
            // The chosen project gets only the staged user, so the second client is not even in
            // its Everyone group.
            Assert.False(SiteFarm.InGroup(chosen + "_Everyone", gus));

            admin.Get(SiteClient.Harness + "ManageProjects").PostBack(m + "ddlClients", m + "ddlClients", admin.Options(m + "ddlClients")[site]);
            admin.PostBack(m + "chkCreateNewProject", m + "chkCreateNewProject", "on");
            // chkInherit gives the new project the site's members at their site levels: the second
            // client with Contribute and the consultant with Full Control.
            admin.PostBack(m + "chkInherit", m + "chkInherit", "on");
            admin.Submit(m + "txtProjectName", inherited, m + "btnUpdateSite", "Update Site");
            Assert.True(SiteFarm.InGroup(inherited + "_Contribute", gus));
            Assert.True(SiteFarm.InGroup(inherited + "_Full Control", "jsmith"));

            admin.Get(SiteClient.Harness + "ManageProjects").PostBack(m + "ddlClients", m + "ddlClients", admin.Options(m + "ddlClients")[site]);
            // Selecting an existing project lists its users in cblUsers as "name (level)".
            admin.PostBack(m + "ddlProjects", m + "ddlProjects", admin.Options(m + "ddlProjects")[chosen]);
            Assert.Equal(new[] { fay + " (Design)" }, admin.Boxes("ManageProjects_cblUsers"));
            admin.PostBack(m + "lnkAddUser", m + "ddlUsers", gus + "@client.example", m + "ddlPermissions", "Read");
            // One staged add and one staged removal are applied together by the single update that
            // follows.
            admin.PostBack(m + "lnkRemoveSelectedUsers", admin.Check(fay + " (Design)"));
            admin.Submit(m + "btnUpdateSite", "Update Site");
            Assert.Contains("The Project was updated.", admin.Captions);
            Assert.False(SiteFarm.InGroup(chosen + "_Design", fay));
            Assert.True(SiteFarm.InGroup(chosen + "_Read", gus));
        }

        private static string UserInfoPage(SiteClient user)
        {
            // The signed-in user's own ID is read from the userdisp.aspx link on default.aspx. The
            // profile page is built with Source=%2F, the escaped "/", which becomes the back link.
            string id = Regex.Match(user.Get("/default.aspx").Html, "userdisp.aspx\\?ID=([0-9]+)").Groups[1].Value;
            return "/_layouts/HybridProfiler/UserInfo.aspx?ID=" + id + "&Source=%2F";
        }

        private static string Created(SiteClient page, string property)
        {
            // Returns the value of one property from the JSON handed to $create on the page: a
            // quoted string with its quotes kept, or null. For example "value":"X" gives "X" with
            // its quotes, and an absent property gives an empty string.
            return Regex.Match(page.Html, "\"name\":\"" + property + "\",\"serviceURL\":\"[^\"]*\",\"value\":(\"[^\"]*\"|null)").Groups[1].Value;
        }

        [Fact]
        public void UserInfoShowsAndSavesTheProfileOfEitherStore()
        {
            string client = SiteClient.SignUp("profile");
            SiteClient sql = new SiteClient().SignIn(client, "Start-Pass1!");
            string page = UserInfoPage(sql);
            sql.Get(page);
            Assert.Contains("$create(Catalyst.SharePoint.Controls.EmailControl", sql.Html);
            Assert.Contains("$create(Catalyst.SharePoint.Controls.PictureControl", sql.Html);
            // hfValues carries name=value pairs ended by semicolons, and the empty Picture clears
            // it. After saving, the page, the SharePoint user and a provider lookup by the new
            // email must all agree.
            sql.Submit("hfValues", "DisplayName=Carla Client;Email=carla." + client + "@client.example;Picture=;", "btnSave", "Save");
            Assert.Equal("\"Carla Client\"", Created(sql, "DisplayName"));
            SPUser user = SiteFarm.Site.RootWeb.SiteUsers["HybridProvider:" + client];
            Assert.Equal("Carla Client", user.Name);
            Assert.Equal("carla." + client + "@client.example", user.Email);
            Assert.Equal(client, Utilities.ProviderHelpers.NewProvider().GetUserNameByEmail("carla." + client + "@client.example"));

            // The directory account's profile reads and writes directory attributes.
            SiteClient directory = new SiteClient().SignIn("mjones", "mjones-Pass1!");
            directory.Get(UserInfoPage(directory));
            Assert.Equal("\"+1 555 0102\"", Created(directory, "telephoneNumber"));
            try
            {
                directory.Submit("hfValues", "telephoneNumber=+1 555 0142;", "btnSave", "Save");
                Assert.Equal("\"+1 555 0142\"", Created(directory, "telephoneNumber"));
            }
            finally
            {
                // The original number is restored even if an assertion fails, so the directory is
                // left as the test found it.
                ActiveDirectory.ADHelpers.SetProperties("mjones", new System.Collections.Generic.Dictionary<string, string> { { "telephoneNumber", "+1 555 0102" } });
            }

            // The back link stays on this site.
            Assert.Contains("<a id=\"lnkBack\" href=\"/\">", sql.Html);
            // A javascript: Source is replaced by the site root.
            Assert.Contains("<a id=\"lnkBack\" href=\"" + SiteClient.Site + "\">", sql.Get(page.Replace("%2F", "javascript%3Aalert(1)")).Html);

            // Someone else's profile is shown without its edit button.
            Assert.DoesNotMatch("display:\\s*none", Regex.Match(sql.Get(page).Html, "<input[^>]*id=\"btnEdit\"[^>]*>").Value);
            // The directory account viewing the SQL user's profile gets the button hidden with
            // display:none.
            Assert.Matches("display:\\s*none", Regex.Match(directory.Get(page).Html, "<input[^>]*id=\"btnEdit\"[^>]*>").Value);
        }

        [Fact]
        public void PicturesAreListedAndShrunkFromTheLibrary()
        {
            SiteClient user = new SiteClient().SignIn("jsmith", "jsmith-Pass1!");
            // The PNG is written under State into the content folder named by the library's list
            // ID, which is where the library's files are listed from.
            Guid library = SiteFarm.Site.RootWeb.Lists["Hybrid Profiler Pictures"].ID;
            string folder = Path.Combine(SiteClient.State, "content", library.ToString());
            Directory.CreateDirectory(folder);
            using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(64, 48))
                image.Save(Path.Combine(folder, "portrait.png"), System.Drawing.Imaging.ImageFormat.Png);

            // The session's HttpClient is used so the sign-in goes with these calls. The asmx
            // methods take JSON POST bodies.
            HttpClient json = user.Http;
            string service = SiteClient.Site + "/_layouts/HybridProfiler/PictureControl.asmx/";
            string listed = json.PostAsync(service + "LoadAllPictures", new StringContent("{}", System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            // The listing has a "(No Picture)" entry next to the files.
            Assert.Contains("\"Name\":\"(No Picture)\"", listed);
            Assert.Contains("\"URL\":\"http://127.0.0.1:8080/Hybrid Profiler Pictures/portrait.png\"", listed);
            Assert.Contains("/Hybrid Profiler Pictures/Forms/AllItems.aspx", json.PostAsync(service + "GetPictureLibraryURL", new StringContent("{}", System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

            // A resize to 32 by 24 must come back as a JPEG, and its width is checked after
            // decoding.
            HttpResponseMessage thumbnail = json.GetAsync(SiteClient.Site + "/_layouts/HybridProfiler/PictureResizer.aspx?ImageWidth=32&ImageHeight=24&ImageURL=" + Uri.EscapeDataString("http://127.0.0.1:8080/Hybrid Profiler Pictures/portrait.png")).Result;
            Assert.Equal("image/jpeg", thumbnail.Content.Headers.ContentType.MediaType);
            using (System.Drawing.Image small = System.Drawing.Image.FromStream(thumbnail.Content.ReadAsStreamAsync().Result))
                Assert.Equal(32, small.Width);

            // The test harness page must render the picture control.
            Assert.Contains("$create(Catalyst.SharePoint.Controls.PictureControl", user.Get("/_layouts/HybridProfiler/TestHarness.aspx").Html);
        }
    }
}
