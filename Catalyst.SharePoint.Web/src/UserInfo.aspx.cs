using System;
using System.Configuration;
using System.Reflection;
using System.Text;
using System.Web.Profile;
using System.Web.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Controls;
using Catalyst.SharePoint.Profiles;
using Catalyst.SharePoint.Utilities;
using Table = System.Web.UI.WebControls.Table;
using TableCell = System.Web.UI.WebControls.TableCell;
using TableRow = System.Web.UI.WebControls.TableRow;

namespace Catalyst.SharePoint.Web
{
    public partial class UserInfo : LayoutsPageBase
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                UpdateUI();
            }
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                //Before we update anything - figure out who they user is, what provider they are using
                //and what email they currently have.
                string loginName = HybridProvider.GetDomainlessLoginName(SPContext.Current.Web.CurrentUser.LoginName);
                bool isSqlUser = ProviderHelpers.NewProvider().IsSQLUser(loginName);
                
                SettingsPropertyValueCollection properties = ProfileHelpers.BuildPropertiesFromRawString(hfValues.Value, isSqlUser);

                ProfileManager.Provider.SetPropertyValues(ProfileHelpers.GetSharePointContext(), properties);

                UpdateUI();

                string displayName = ProfileHelpers.GetPropertyValueByDisplayName(properties, "Display Name");
                string email = ProfileHelpers.GetPropertyValueByDisplayName(properties, "Email");

                UpdateCurrentUsersWSSInfo(displayName, email);
                UpdateWSSProfile(loginName);

                if(isSqlUser)
                    UpdateSQLAccount(loginName, email);

                Response.Redirect(String.Format("{0}/_layouts/HybridProfiler/UserInfo.aspx{1}", SPContext.Current.Web.Url, Request.Url.Query));
            }
            catch(Exception ex)
            {
                lblError.Text = ex.ToString();
            }
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            UpdateUI();
        }

        #endregion

        #region Private Methods

        private void UpdateUI()
        {
            try
            {
                //By default, don't allow the user to edit the properties - we need to
                //know who this user is in SharePoint first.
                bool isCurrentUser = false;

                StringBuilder onClientClickEdit = new StringBuilder("$get(btnSaveId).style.display='block';$get(btnCancelId).style.display='block';$get(btnEditId).style.display='none';");
                StringBuilder onClientClickSave = new StringBuilder("var values;$get(lblErrorId).innerHTML = '';");

                tblProfile.Rows.Clear();
                lblError.Text = string.Empty;
                hfValues.Value = string.Empty;
                lnkAlerts.Visible = false;

                //This will be our reference to whomever we are viewing the profile of through WSS.
                string loginName = string.Empty;

                //Parse out and figure out who the source user is for the "lnkBack" anchor.
                //Plus: make sure the query string id is there, so this page was visited
                //the right way. A source that leaves this site (or runs script) goes back to the web instead.
                if (!string.IsNullOrEmpty(Request.QueryString["Source"]))
                {
                    Uri source;
                    if (Uri.TryCreate(Request.Url, Server.UrlDecode(Request.QueryString["Source"]), out source) && source.GetLeftPart(UriPartial.Authority) == Request.Url.GetLeftPart(UriPartial.Authority))
                        lnkBack.Attributes.Add("href", source.PathAndQuery);
                    else
                        lnkBack.Attributes.Add("href", SPContext.Current.Web.Url);
                }
                else
                {
                    throw new NullReferenceException("The value for the query string variable 'Source' was not found.");
                }

                if (!string.IsNullOrEmpty(Request.QueryString["ID"]))
                {
                    SPWeb web = SPContext.Current.Web;
                    loginName = web.SiteUserInfoList.GetItemById(Convert.ToInt32(Request.QueryString["ID"]))["Account"].ToString();
                    isCurrentUser = String.Compare(HybridProvider.GetDomainlessLoginName(web.CurrentUser.LoginName.ToLower()), HybridProvider.GetDomainlessLoginName(loginName.ToLower()), StringComparison.Ordinal) == 0;
                }
                else
                {
                    throw new NullReferenceException("The value for the query string variable 'ID' was not found.");
                }

                SettingsPropertyValueCollection col = ProfileManager.Provider.GetPropertyValues(
                        ProfileHelpers.GetSharePointContext(loginName),
                        ProfileHelpers.GetWebDotConfigProperties());

                foreach (SettingsPropertyValue prop in col)
                {
                    ///
                    /// Create the needed objects to build up the table and fill it with content.
                    /// 
                    TableRow newrow = new TableRow();
                    TableCell newcell = new TableCell();
                    newcell.VerticalAlign = System.Web.UI.WebControls.VerticalAlign.Top;

                    string displayName = string.Empty;

                    /// 
                    /// Fill in the display name.
                    /// 
                    if (prop.Property.Attributes.ContainsKey("DisplayName"))
                        displayName = prop.Property.Attributes["DisplayName"].ToString();
                    else
                        displayName = SharePointHelpers.ConvertFromCamelCase(prop.Name);

                    /// 
                    /// See if the property is required.
                    /// 
                    bool isRequired = true;
                    if (prop.Property.Attributes.ContainsKey("IsRequired"))
                        isRequired = Convert.ToBoolean(prop.Property.Attributes["IsRequired"]);

                    /// 
                    /// See if the properties have a service URL (if they do, we will can the external service to fill in the dropdown).
                    /// 
                    string serviceURL = string.Empty;
                    if (prop.Property.Attributes.ContainsKey("ServiceURL"))
                        serviceURL = prop.Property.Attributes["ServiceURL"].ToString();

                    ///
                    /// Add the display cell to the table
                    ///
                    newcell.Text = String.Format("{0}&nbsp;", displayName);
                    newcell.Font.Bold = true;
                    newrow.Cells.Add(newcell);

                    ///
                    /// Fill in the property control and add to the display cell to the table
                    ///
                    newcell = new TableCell();
                    BaseControl bc = (BaseControl) prop.Property.PropertyType.InvokeMember(string.Empty,
                                                                BindingFlags.CreateInstance, null, null,
                                                                new object[] {prop.Name, prop.PropertyValue, isRequired, displayName, serviceURL});
                    newcell.Controls.Add(bc);
                    newrow.Cells.Add(newcell);
                    ///
                    /// Updates
                    ///
                    tblProfile.Rows.Add(newrow);

                    if (bc != null)
                    {
                        onClientClickEdit.AppendFormat("$find('{0}').SwitchMode();", bc.ClientID);
                        onClientClickSave.AppendFormat("if(values){{values=values+$find('{0}').GetValue();}}else{{values=$find('{0}').GetValue();}}", bc.ClientID);
                    }
                }

                onClientClickEdit.Append("return false;");
                onClientClickSave.AppendFormat("$get(hfValuesId).value=values;if(values.indexOf('##INVALID##')!=-1)return false;");

                btnEdit.OnClientClick = onClientClickEdit.ToString();
                btnSave.OnClientClick = onClientClickSave.ToString();

                //If the current user is not viewing their own profile, then hide the edit function.
                //Otherwise, show the alerts link and give them the ability to edit their profile.
                if (!isCurrentUser)
                {
                    btnEdit.Style.Add("display", "none");
                }
                else
                {
                    lnkAlerts.Visible = true;
                    lnkAlerts.Attributes.Add("href", String.Format("{0}/_layouts/MySubs.aspx", SPContext.Current.Web.Url));
                    lnkAlerts.Attributes.Add("target", "_blank");
                }
            }
            catch(Exception ex)
            {
                lblError.Text = ex.ToString();
            }
        }

        private void UpdateCurrentUsersWSSInfo(string displayName, string email)
        {
            int id = SPContext.Current.Web.CurrentUser.ID;

            //Don't throw any kind of security errors while updating the user, since we are running
            //the code under the presumed non-wss user's context.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.Url))
                {
                    //Updates to SPUser require unsafe updates to work quite the right way.
                    site.AllowUnsafeUpdates = true;

                    using (SPWeb web = site.RootWeb)
                    {
                        //Updates to SPUser require unsafe updates to work quite the right way.
                        web.AllowUnsafeUpdates = true;

                        //Update the signed-in user, whose profile was just saved.
                        SPUser user = web.SiteUsers.GetByID(id);

                        user.Notes = string.Format("Updated via Hybrid Profiler - User Info page on {0}.", DateTime.Now);

                        if (!string.IsNullOrEmpty(displayName)) //Never override with an empty value
                            user.Name = displayName;

                        if (!string.IsNullOrEmpty(email)) //Never override with an empty value
                            user.Email = email;

                        ///
                        /// Commit changes
                        ///
                        user.Update();
                        web.Update();
                    }
                }
            });
        }

        private void UpdateWSSProfile(string loginName)
        {
            int id = SPContext.Current.Web.CurrentUser.ID;

            //Don't throw any kind of security errors while updating the user, since we are running
            //the code under the presumed non-wss user's context.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.Url))
                {
                
                    //Updates to SPUser require unsafe updates to work quite the right way.
                    site.AllowUnsafeUpdates = true;

                    using (SPWeb web = site.RootWeb)
                    {
                        //Updates to SPUser require unsafe updates to work quite the right way.
                        web.AllowUnsafeUpdates = true;

                        SPListItem user = web.SiteUserInfoList.GetItemById(id);

                        //Update each property that exists in both the WSS list and the Profile 'DB'.
                        foreach (SettingsPropertyValue profileProperty in ProfileHelpers.GetPropertyValuesForUser(loginName))
                        {
                            try //We don't really care if it fails - consider this 'best effort'.
                            {
                                user[profileProperty.Name] = profileProperty.PropertyValue;
                                user.Update();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            });
        }

        private void UpdateSQLAccount(string login, string email)
        {
            if(String.IsNullOrEmpty(email))
                return;

            MembershipUser user = Membership.Provider.GetUser(login, false);

            user.Email = email;

            Membership.Provider.UpdateUser(user);
        }
        #endregion
    }
}
