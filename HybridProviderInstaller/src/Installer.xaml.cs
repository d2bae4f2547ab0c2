/*
 * A WPF window installs or removes a set of SharePoint features, assemblies, pages and a stored
 * procedure on one chosen web application. The Install and Uninstall buttons start an animation
 * and hand the work to one of two BackgroundWorkers. Each worker runs a fixed sequence of steps
 * and reports each outcome through ReportProgress. UpdateProgress, back on the window's thread,
 * turns a string into status text and adds a RunProcessResult to the "_results" collection.
 * External tools (gacutil, stsadm, iisreset) all run through RunProcess. Settings live in the
 * window's "_settings" resource and persist between runs in isolated storage, and a second copy
 * exists in the drive root only while a worker runs.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Catalyst.SharePoint.ActiveDirectory;
using Catalyst.SharePoint.Authentication;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;

namespace HybridProviderInstaller
{
    /// <summary>
    /// Interaction logic for Installer.xaml
    /// </summary>
    public partial class Installer : Window
    {
        /// <summary>
        /// Runs the install sequence off the window's thread. Its ProgressChanged and
        /// RunWorkerCompleted events are raised on the thread that called RunWorkerAsync, which is
        /// why their handlers can touch controls.
        /// </summary>
        private BackgroundWorker _bwInstall = new BackgroundWorker();
        /// <summary>
        /// Runs the removal sequence. It is a separate worker from the install one, so each has its
        /// own handlers and may finish with its own result.
        /// </summary>
        private BackgroundWorker _bwUninstall = new BackgroundWorker();

        /// <summary>
        /// Both workers are wired before anything can start them. The type list is then filled, and
        /// saved settings are restored last. BuildSiteCombo runs before LoadSettings, so on this
        /// first pass it may call LoadSettings itself when no server URL is known yet.
        /// </summary>
        public Installer()
        {
            InitializeComponent();

            // BackgroundWorker.ReportProgress throws InvalidOperationException unless this flag is
            // set, and every step of the sequence reports through it.
            _bwInstall.WorkerReportsProgress = true;
            _bwInstall.DoWork += new DoWorkEventHandler(_bwInstall_DoWork);
            _bwInstall.ProgressChanged += new ProgressChangedEventHandler(_bwInstall_ProgressChanged);
            _bwInstall.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bwInstall_RunWorkerCompleted);

            // The uninstall worker needs the same flag for the same reason, because its steps
            // report through the same helpers.
            _bwUninstall.WorkerReportsProgress = true;
            _bwUninstall.DoWork += new DoWorkEventHandler(_bwUninstall_DoWork);
            _bwUninstall.ProgressChanged += new ProgressChangedEventHandler(_bwUninstall_ProgressChanged);
            _bwUninstall.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bwUninstall_RunWorkerCompleted);

            BuildSiteCombo();
            BuildTypeCombo();

            LoadSettings();
        }

        /// <summary>
        /// Centring is first done here because ActualWidth and ActualHeight are still zero before
        /// the content has been rendered.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            RecalculateCenters();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // The base call keeps the window's normal layout handling. The spinner and progress
            // grid are then re-centred on every resize.
            base.OnRenderSizeChanged(sizeInfo);

            RecalculateCenters();
        }

        private void btnRegSQL_Click(object sender, RoutedEventArgs e)
        {
            // Starts the ASP.NET SQL registration tool from the installer's own folder. With the
            // default shell execute it runs as its own process, and this handler returns at once
            // without waiting.
            Process.Start(Path.Combine(GetSource(), @"aspnet_regsql.exe"));
        }

        /// <summary>
        /// Checks the form in a fixed order and stops at the first failure, so one click shows at
        /// most one message. For example, with no web application chosen and "abc" in the first
        /// number box, only the web application message appears.
        /// </summary>
        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Holds each parsed number only long enough for the range check. The parsed values
                // are not stored back anywhere here.
                int i;
                // Fetched before validation. GetSettings copies the password box into the settings
                // object, and this object is what the worker later receives.
                HybridProviderSettings settings = GetSettings();

                if (cboServer.SelectedItem == null)
                {
                    ShowError("No Web Application Selected", "Please select a SharePoint Web Application.");
                    return;
                }
                else if (!int.TryParse(txtMinAlphaNums.Text, out i))
                {
                    // TryParse rejects input such as "" or "3.5", which shows this message. A
                    // value such as "-1" parses and is caught by the next check instead.
                    ShowError("Not An Integer", "Please enter an integer for the Minimun Number Of SQL Account Password Non-Alphanumeric Characters.");
                    return;
                }
                else if (i < 0)
                {
                    // Zero passes, so a policy with no non-alphanumeric characters is allowed.
                    ShowError("Not An Integer", "Please enter a positive integer (or zero) for the Minimun Number Of SQL Account Password Non-Alphanumeric Characters.");
                    return;
                }
                else if (!int.TryParse(txtMinPasswordLength.Text, out i))
                {
                    // Same parse-then-range check as the first number field, now applied to the
                    // password length box.
                    ShowError("Not An Integer", "Please enter an integer for the Minimun SQL Account Password Length.");
                    return;
                }
                else if (i < 0)
                {
                    // As above, zero is accepted and only negative lengths are refused.
                    ShowError("Not An Integer", "Please enter a positive integer (or zero) for the Minimun SQL Account Password Length.");
                    return;
                }
                else if (String.IsNullOrEmpty(txtADConnectionString.Text) ||
                        String.IsNullOrEmpty(txtAdminDomain.Text) ||
                        String.IsNullOrEmpty(txtAdminPassword.Password) ||
                        String.IsNullOrEmpty(txtAdminUsername.Text) ||
                        String.IsNullOrEmpty(txtSQLConnectionString.Text))
                {
                    // The regular expression box is the only optional text field. The SQL
                    // connection string is required here even though it also has its own test
                    // button.
                    ShowError("Value Not Specified", "All TextBoxes (except for SQL Account Password Strength Regular Expression) are required fields.");
                    return;
                }

                // The animation starts first. If the worker is still busy, RunWorkerAsync throws
                // InvalidOperationException, and that exception reaches the catch below.
                BeginAnimations();

                // The settings object travels to the worker as e.Argument, so DoWork never has to
                // read controls from the background thread.
                _bwInstall.RunWorkerAsync(settings);
            }
            catch (Exception ex)
            {
                // Only errors raised while validating or starting the worker reach this catch.
                // Failures inside the worker are reported as results or through
                // RunWorkerCompleted.
                ShowError("Installation Error", ex.ToString());
            }
        }

        private void btnUnInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Removal needs no form validation. Everything it uses except the web application
                // comes from the saved settings.
                BeginAnimations();

                // The worker reads the saved settings itself; the web application chosen in the
                // window is read here, on the window's thread.
                _bwUninstall.RunWorkerAsync(GetSettings().ServerURL);
            }
            catch (Exception ex)
            {
                ShowError("Uninstallation Error", ex.ToString());
            }
        }

        private void btnTestSharePointSettings_Click(object sender, RoutedEventArgs e)
        {
            // SelectedValue is used below, so a missing selection is refused before any connection
            // is tried.
            if (cboServer.SelectedItem == null)
            {
                ShowError("No Web Application Selected", "Please select a SharePoint Web Application.");
                return;
            }

            try
            {
                // Opening the site and its root web proves the URL resolves to a reachable site
                // collection. Both objects are disposed by the using blocks.
                using (SPSite site = new SPSite(cboServer.SelectedValue.ToString()))
                using (SPWeb web = site.RootWeb)
                {
                    // ShowError also serves as the general message box, with an Information icon,
                    // so it reports successes as well as failures.
                    ShowError("Connection Successful", String.Format("Connection to {0} successful!", web.Title));
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack, is shown so the cause of a failed
                // connection is visible.
                ShowError("Connection Failed", String.Format("Error connecting to SharePoint: {0}", ex.ToString()));
            }
        }

        private void btnTestADSettings_Click(object sender, RoutedEventArgs e)
        {
            // All four values are needed to build the bind credentials, so each must be filled
            // before any directory call is made.
            if (String.IsNullOrEmpty(txtAdminPassword.Password) ||
                String.IsNullOrEmpty(txtAdminUsername.Text) ||
                String.IsNullOrEmpty(txtADConnectionString.Text) ||
                String.IsNullOrEmpty(txtAdminDomain.Text))
            {
                ShowError("Credentials Not Specified", "Please enter a value for the AD Domain Name, Administrative Account Name, Administrative Account Password, and Connection String.");
                return;
            }

            try
            {
                using (DirectoryEntry adEntry = ADHelpers.GetDirectoryEntry(
                    FixADConnectionString(),
                    String.Format(@"{0}\{1}", txtAdminDomain.Text, txtAdminUsername.Text),
                    txtAdminPassword.Password))
                using (DirectorySearcher search = new DirectorySearcher())
                {
                    // The search starts at the entry built from the form's credentials, so the
                    // query runs under that account.
                    search.SearchRoot = adEntry;
                    search.Filter = "(objectClass=user)";

                    // DirectoryEntry binds lazily, so the search is what forces the connection and
                    // the credential check. Finding no user returns null rather than throwing, so
                    // only a bind or query failure counts as a failed test.
                    search.FindOne();

                    ShowError("Connection Successful", String.Format("Connection to {0} successful!", adEntry.Name));
                }
            }
            catch (Exception ex)
            {
                ShowError("Connection Failed", String.Format("Error connecting to AD: {0}", ex.ToString()));
            }
        }

        private void btnTestSQLSettings_Click(object sender, RoutedEventArgs e)
        {
            // An empty connection string would make the SqlConnection constructor or Open fail
            // with a less helpful message, so it is checked first.
            if (String.IsNullOrEmpty(txtSQLConnectionString.Text))
            {
                ShowError("No Connection String", "Please specify the SQL Connection String.");
                return;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(txtSQLConnectionString.Text))
                {
                    // Constructing the connection does not contact the server. Open does, so this
                    // line is the actual test.
                    conn.Open();
                    ShowError("Connection Successful", String.Format("Connection to {0} successful!", conn.DataSource));
                }
            }
            catch (Exception ex)
            {
                ShowError("Connection Failed", String.Format("Error connecting to SQL: {0}", ex.ToString()));
            }
        }

        private void btnHybridProfilerOK_Click(object sender, RoutedEventArgs e)
        {
            // Every row must have both a name and a type before the editor closes. The loop stops
            // at the first row that is missing either one.
            HybridPropertyCollection properties = GetProperties();

            foreach (HybridProperty property in properties)
            {
                if (String.IsNullOrEmpty(property.Name))
                {
                    ShowError("Property Name Missing", "Please enter a value for all Property Names.");
                    return;
                }
                else if (String.IsNullOrEmpty(property.TypeName))
                {
                    ShowError("Property Type Missing", "Please select a value for all Property Types.");
                    return;
                }
            }

            // Slides the main panel back into view at 5 and the profiler editor out to 1000.
            // DoSlideAnimation hides the editor once it arrives there.
            DoSlideAnimation(5, 1000);
        }

        private void chkHybridProfiler_Click(object sender, RoutedEventArgs e)
        {
            // Any click on the check box, whether it checks or unchecks, empties the property list
            // held in the shared settings object.
            HybridProviderSettings settings = GetSettings();
            settings.ProfileProperties.Clear();
        }

        private void btnHybridProfiler_Click(object sender, RoutedEventArgs e)
        {
            // The editor is hidden after each slide-out, so it must be made visible before it
            // slides back in.
            spHybridProfiler.Visibility = Visibility.Visible;
            // Moves the main panel off to the left (-1000) while the editor slides into place at
            // 5.
            DoSlideAnimation(-1000, 5);
        }

        private void btnAddNewProperty_Click(object sender, RoutedEventArgs e)
        {
            HybridPropertyCollection properties = GetProperties();
            // Adds an empty row. btnHybridProfilerOK_Click will not close the editor until that
            // row has a name and a type.
            properties.Add(new HybridProperty());
        }

        private void btnDeleteProperty_Click(object sender, RoutedEventArgs e)
        {
            // Each delete button carries the Guid of its property in Tag. A Tag that is not a Guid
            // makes the cast throw.
            Guid id = GetIdFromSender(sender);
            HybridPropertyCollection properties = GetProperties();

            // Removal is by Id rather than by position, so it still works after rows have been
            // added or removed.
            properties.DeleteById(id);
        }

        private void daHybridProfiler_Completed(object sender, EventArgs e)
        {
            // Attached only when the editor slides out to 1000, so it fires once that slide has
            // ended.
            spHybridProfiler.Visibility = Visibility.Hidden;
        }

        private void btnResultsOK_Click(object sender, RoutedEventArgs e)
        {
            // Two one-second default animations swap the panels vertically: the main panel returns
            // to 5 and the results panel leaves to -1000.
            DoubleAnimation daShow = new DoubleAnimation();
            DoubleAnimation daHide = new DoubleAnimation();
            // Only the hiding animation triggers cleanup, so the results and progress grid vanish
            // after they have left view.
            daHide.Completed += new EventHandler(daResults_Completed);

            spHybridProvider.Visibility = Visibility.Visible;

            daShow.To = 5;
            daHide.To = -1000;

            // Resetting the scroll position means the next run's results are shown from the top.
            svResults.ScrollToTop();
            spHybridProvider.BeginAnimation(Canvas.TopProperty, daShow);
            spResults.BeginAnimation(Canvas.TopProperty, daHide);
        }

        private void daResults_Completed(object sender, EventArgs e)
        {
            // The progress grid is hidden together with the results, ready for BeginAnimations to
            // show it again on the next run.
            spResults.Visibility = Visibility.Hidden;
            grdProgress.Visibility = Visibility.Hidden;
        }

        private void _bwInstall_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only btnInstall_Click starts this worker, and it always passes a settings object, so
            // the cast succeeds there.
            HybridProviderSettings settings = e.Argument as HybridProviderSettings;
            // This is the installer's own folder with a trailing separator; see GetSource.
            string source = GetSource();

            // Each feature folder name must match the feature name later given to stsadm, because
            // RunStsadmCommand builds the path as the feature name followed by \Feature.xml.
            string providerPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\FEATURES\HybridProvider");
            string profilerPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\FEATURES\HybridProfiler");
            string profilerLayoutPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\LAYOUTS\HybridProfiler");
            string rollerPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\FEATURES\HybridRoller");
            string ajaxPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\FEATURES\AJAXInstaller");
            // These two calls open an SPSite and sit outside every try block. A bad URL throws
            // here, which ends the worker before any step runs, and the error is shown by the
            // completed handler.
            string virtualDirectory = GetVirtualDirectoryPath(settings.ServerURL);
            // This is decided once, before anything is copied, so every AJAX step below follows
            // the state the web application was in at the start.
            bool ajaxFeatureInstalled = IsAJAXInstalledOnWebApp(settings);

            // Every step sits in its own try block and reports success or failure. A failed step
            // is recorded and the sequence carries on with the next one.
            ReportProgress(_bwInstall, "Saving Settings");
            try
            {
                // Saved to isolated storage so that LoadSettings and uninstall can read these
                // values back. A second copy is written to the root of C: for the features, and
                // deleted once they have run.
                using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream("HybridProviderSettings.xml", FileMode.Create))
                {
                    // Serialized once, and the same XML text goes to both places so the two copies
                    // match.
                    string xml = HybridProviderSettings.SerializeSettings(settings);
                    byte[] contents = Encoding.UTF8.GetBytes(xml);

                    // FileMode.Create truncates any earlier save, so the store always holds only
                    // the latest settings.
                    fs.Write(contents, 0, contents.Length);

                    using (StreamWriter sw = new StreamWriter(@"C:\HybridProviderSettings.xml"))
                    {
                        sw.Write(xml);
                    }
                }

                // The path shown is only a label built from the source folder. The data itself
                // went to isolated storage and the drive root.
                ReportResults(_bwInstall, CreateResults("Save Settings", String.Format("Successfully saved '{0}'.", Path.Combine(source, @"HybridProviderSettings.xml")), true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Save Settings", ex.Message, false));
            }

            // String updates become the status line, while results accumulate in the list shown
            // after the run.
            ReportProgress(_bwInstall, "Copying Hybrid Provider Files");
            try
            {
                // Creating a folder that already exists does not fail, so a reinstall over an
                // existing folder reports success here as well.
                if (!Directory.Exists(providerPath))
                {
                    Directory.CreateDirectory(providerPath);
                }

                ReportResults(_bwInstall, CreateResults("Create Feature Directory - Hybrid Provider", String.Format("Successfully created '{0}'.", providerPath), true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Create Feature Directory - Hybrid Provider", ex.Message, false));
            }

            // fileName is reused for every copy below, and each step sets it before use.
            string fileName = @"Feature.xml";
            try
            {
                // Overwrite is allowed, so a reinstall replaces the feature definition instead of
                // failing on an existing file.
                File.Copy(Path.Combine(Path.Combine(source, "HybridProvider"), fileName), Path.Combine(providerPath, fileName), true);
                ReportResults(_bwInstall, CreateResults("Copy Feature File - Hybrid Provider", String.Format("Successfully copied '{0}'.", Path.Combine(providerPath, fileName)), true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Copy Feature File - Hybrid Provider", ex.Message, false));
            }

            try
            {
                fileName = @"UserLogin.aspx";
                // The login page goes into the web application's IIS folder itself, not into a
                // feature folder.
                File.Copy(Path.Combine(Path.Combine(source, "HybridProvider"), fileName), Path.Combine(virtualDirectory, fileName), true);
                ReportResults(_bwInstall, CreateResults("Copy Login File", String.Format("Successfully copied '{0}'.", Path.Combine(virtualDirectory, fileName)), true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Copy Login File", ex.Message, false));
            }

            try
            {
                // Runs the reset-password script from the HybridProvider source folder against the
                // configured database; see UpdateDatabase.
                UpdateDatabase(settings.SQLConnectionString, Path.Combine(source, "HybridProvider"), true);
                ReportResults(_bwInstall, CreateResults("Create Stored Procedure", "Successfully created HybridProvider_ResetPassword.sql stored procedure.", true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Create Stored Procedure", ex.Message, false));
            }

            //Hybrid Roller
            ReportProgress(_bwInstall, "Copying Hybrid Roller Files");
            // The roller steps mirror the provider's: create the feature folder, then copy its
            // definition.
            try
            {
                if (!Directory.Exists(rollerPath))
                {
                    Directory.CreateDirectory(rollerPath);
                }

                ReportResults(_bwInstall, CreateResults("Create Feature Directory - Hybrid Roller", String.Format("Successfully created '{0}'.", rollerPath), true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Create Feature Directory - Hybrid Roller", ex.Message, false));
            }

            fileName = @"Feature.xml";
            try
            {
                // Copied from the HybridRoller source folder, again overwriting any earlier copy.
                File.Copy(Path.Combine(Path.Combine(source, "HybridRoller"), fileName), Path.Combine(rollerPath, fileName), true);
                ReportResults(_bwInstall, CreateResults("Copy Feature File - Hybrid Roller", String.Format("Successfully copied '{0}'.", Path.Combine(rollerPath, fileName)), true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Copy Feature File - Hybrid Roller", ex.Message, false));
            }

            // All profiler files, including the AJAX feature it relies on, are copied only when
            // the profiler option was chosen.
            if (settings.InstallHybridProfiler)
            {
                //Hybrid Profiler
                ReportProgress(_bwInstall, "Copying Hybrid Profiler Files");
                // Same folder-then-definition pattern as the other features, here for the
                // profiler.
                try
                {
                    if (!Directory.Exists(profilerPath))
                    {
                        Directory.CreateDirectory(profilerPath);
                    }

                    ReportResults(_bwInstall, CreateResults("Create Feature Directory - Hybrid Profiler", String.Format("Successfully created '{0}'.", profilerPath), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwInstall, CreateResults("Create Feature Directory - Hybrid Profiler", ex.Message, false));
                }

                try
                {
                    fileName = "Feature.xml";
                    File.Copy(Path.Combine(Path.Combine(source, "HybridProfiler"), fileName), Path.Combine(profilerPath, fileName), true);
                    ReportResults(_bwInstall, CreateResults("Copy Feature File - Hybrid Profiler", String.Format("Successfully copied '{0}'.", Path.Combine(profilerPath, fileName)), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwInstall, CreateResults("Copy Feature File - Hybrid Profiler", ex.Message, false));
                }

                try
                {
                    fileName = "Catalyst.SharePoint.Controls.dll";
                    // From here on virtualDirectory points at the web application's bin folder,
                    // not at its root.
                    virtualDirectory = Path.Combine(virtualDirectory, "bin");
                    // The controls library is placed in the web application's bin folder. It is
                    // not among the assemblies this worker puts into the GAC.
                    File.Copy(Path.Combine(source, fileName), Path.Combine(virtualDirectory, fileName), true);
                    ReportResults(_bwInstall, CreateResults("Copy Catalyst.SharePoint.Controls Library", String.Format("Successfully copied '{0}'.", Path.Combine(virtualDirectory, fileName)), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwInstall, CreateResults("Copy Catalyst.SharePoint.Controls Library", ex.Message, false));
                }

                try
                {
                    // Pages that the profiler serves are kept under LAYOUTS, separate from its
                    // feature definition.
                    if (!Directory.Exists(profilerLayoutPath))
                    {
                        Directory.CreateDirectory(profilerLayoutPath);
                    }

                    ReportResults(_bwInstall, CreateResults("Create Layout Directory - Hybrid Profiler", String.Format("Successfully created '{0}'.", profilerLayoutPath), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwInstall, CreateResults("Create Layout Directory - Hybrid Profiler", ex.Message, false));
                }

                try
                {
                    fileName = @"UserInfo.aspx";
                    // The user information page is copied into the LAYOUTS folder created just
                    // above.
                    File.Copy(Path.Combine(Path.Combine(source, "HybridProfiler"), fileName), Path.Combine(profilerLayoutPath, fileName), true);
                    ReportResults(_bwInstall, CreateResults("Copy UserInfo Page", String.Format("Successfully copied '{0}'.", Path.Combine(profilerLayoutPath, fileName)), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwInstall, CreateResults("Copy UserInfo Page", ex.Message, false));
                }

                try
                {
                    fileName = @"PictureControl.asmx";
                    // The picture control service is copied into the same LAYOUTS folder as the
                    // user information page.
                    File.Copy(Path.Combine(Path.Combine(source, "HybridProfiler"), fileName), Path.Combine(profilerLayoutPath, fileName), true);
                    ReportResults(_bwInstall, CreateResults("Copy Pricutre Control Service", String.Format("Successfully copied '{0}'.", Path.Combine(profilerLayoutPath, fileName)), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwInstall, CreateResults("Copy Pricutre Control Service", ex.Message, false));
                }

                try
                {
                    fileName = @"PictureResizer.aspx";
                    // The picture resizer page is copied into the same LAYOUTS folder.
                    File.Copy(Path.Combine(Path.Combine(source, "HybridProfiler"), fileName), Path.Combine(profilerLayoutPath, fileName), true);
                    ReportResults(_bwInstall, CreateResults("Copy Pricutre Resizer", String.Format("Successfully copied '{0}'.", Path.Combine(profilerLayoutPath, fileName)), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwInstall, CreateResults("Copy Pricutre Resizer", ex.Message, false));
                }

                // AJAX feature files are copied only when the web application did not already have
                // the AJAX feature at the start of the run.
                if (!ajaxFeatureInstalled)
                {
                    //AJAX Feature
                    ReportProgress(_bwInstall, "Copying AJAX Installer Files");
                    try
                    {
                        if (!Directory.Exists(ajaxPath))
                        {
                            Directory.CreateDirectory(ajaxPath);
                        }

                        ReportResults(_bwInstall, CreateResults("Create Feature Directory - AJAX Installer", String.Format("Successfully created '{0}'.", ajaxPath), true));
                    }
                    catch (Exception ex)
                    {
                        ReportResults(_bwInstall, CreateResults("Create Feature Directory - AJAX Installer", ex.Message, false));
                    }

                    try
                    {
                        fileName = "Feature.xml";
                        File.Copy(Path.Combine(Path.Combine(source, "AJAXInstaller"), fileName), Path.Combine(ajaxPath, fileName), true);
                        ReportResults(_bwInstall, CreateResults("Copy Feature File - AJAX Installer", String.Format("Successfully copied '{0}'.", Path.Combine(ajaxPath, fileName)), true));
                    }
                    catch (Exception ex)
                    {
                        ReportResults(_bwInstall, CreateResults("Copy Feature File - AJAX Installer", ex.Message, false));
                    }
                }
            }

            //Assemblies
            ReportProgress(_bwInstall, "Installing Assemblies");
            // All GAC calls share one try block. A non-zero gacutil exit only yields a failed
            // result, but an exception, such as gacutil.exe being absent from the source folder,
            // skips every remaining GAC call.
            try
            {
                // Each call expands to a forced install ("-if") of the named project assembly; see
                // GACCatalystDotSharePointAssembly.
                ReportResults(_bwInstall, GACCatalystDotSharePointAssembly(source, "Authentication", true));
                ReportResults(_bwInstall, GACCatalystDotSharePointAssembly(source, "Utilities", true));
                ReportResults(_bwInstall, GACCatalystDotSharePointAssembly(source, "Web", true));
                // System.Core is installed from the source folder in the same forced way.
                ReportResults(_bwInstall, RunProcess(source, "gacutil.exe", " -if System.Core.dll"));

                ReportResults(_bwInstall, GACCatalystDotSharePointAssembly(source, "Authorization", true));
                ReportResults(_bwInstall, GACCatalystDotSharePointAssembly(source, "ActiveDirectory", true));

                if (settings.InstallHybridProfiler)
                {
                    // The profiles assembly is needed only with the profiler.
                    ReportResults(_bwInstall, GACCatalystDotSharePointAssembly(source, "Profiles", true));

                    if (!ajaxFeatureInstalled)
                    {
                        // The AJAX assemblies follow the same rule as the AJAX feature files and
                        // are skipped when the feature already existed.
                        ReportResults(_bwInstall, GACCatalystDotSharePointAssembly(source, "AJAX", true));
                        // Each version is installed in two forms. For example, ("3.5", true, true)
                        // runs gacutil with " -if
                        // AJAXInstaller\3.5\System.Web.Extensions.Design.dll".
                        ReportResults(_bwInstall, GACAJAXAssembly(source, "1.0", false, true));
                        ReportResults(_bwInstall, GACAJAXAssembly(source, "1.0", true, true));
                        ReportResults(_bwInstall, GACAJAXAssembly(source, "3.5", false, true));
                        ReportResults(_bwInstall, GACAJAXAssembly(source, "3.5", true, true));
                        ReportResults(_bwInstall, GACAJAXAssembly(source, "3.6", false, true));
                        ReportResults(_bwInstall, GACAJAXAssembly(source, "3.6", true, true));
                    }
                }
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("GAC Assemblies", ex.Message, false));
            }

            //Install
            ReportProgress(_bwInstall, "Installing Hybrid Provider");
            try
            {
                // stsadm.exe is in SharePoint's bin folder. source keeps this value for the AJAX
                // and profiler steps further down, which do not set it again.
                source = Path.Combine(settings.SharePointInstallationPath, "bin");

                // installfeature reads the Feature.xml copied earlier, so the copies must come
                // first. -force lets a reinstall replace an existing registration. Activation then
                // targets only the chosen web application.
                ReportResults(_bwInstall, RunStsadmCommand(source, "installfeature", "force", "HybridProvider"));
                ReportResults(_bwInstall, RunStsadmCommand(source, "activatefeature", String.Format("url \"{0}\"", settings.ServerURL), "HybridProvider"));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Run STSADM - Hybrid Provider", ex.Message, false));
            }

            ReportProgress(_bwInstall, "Installing Hybrid Roller");
            try
            {
                source = Path.Combine(settings.SharePointInstallationPath, "bin");

                // The roller is installed and activated the same way as the provider, on the same
                // web application.
                ReportResults(_bwInstall, RunStsadmCommand(source, "installfeature", "force", "HybridRoller"));
                ReportResults(_bwInstall, RunStsadmCommand(source, "activatefeature", String.Format("url \"{0}\"", settings.ServerURL), "HybridRoller"));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Run STSADM - Hybrid Roller", ex.Message, false));
            }

            // Within the profiler branch, the AJAX feature is installed and activated before the
            // profiler itself.
            if (settings.InstallHybridProfiler)
            {
                if (!ajaxFeatureInstalled)
                {
                    try
                    {
                        ReportProgress(_bwInstall, "Installing AJAX");
                        // Runs only when the web application lacked the AJAX feature at the start,
                        // matching the copy and GAC steps above.
                        ReportResults(_bwInstall, RunStsadmCommand(source, "installfeature", "force", "AJAXInstaller"));
                        ReportResults(_bwInstall, RunStsadmCommand(source, "activatefeature", String.Format("url \"{0}\"", settings.ServerURL), "AJAXInstaller"));
                    }
                    catch (Exception ex)
                    {
                        ReportResults(_bwInstall, CreateResults("Run STSADM - AJAX Feature", ex.Message, false));
                    }
                }

                try
                {
                    ReportProgress(_bwInstall, "Installing Hybrid Profiler");
                    // The profiler follows the same install-then-activate pair as the provider.
                    ReportResults(_bwInstall, RunStsadmCommand(source, "installfeature", "force", "HybridProfiler"));
                    ReportResults(_bwInstall, RunStsadmCommand(source, "activatefeature", String.Format("url \"{0}\"", settings.ServerURL), "HybridProfiler"));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwInstall, CreateResults("Run STSADM - Hybrid Profiler", ex.Message, false));
                }
            }

            //IISReset
            try
            {
                ReportProgress(_bwInstall, "Executing IISRESET");
                // With an empty source, Path.Combine leaves just "iisreset.exe", and process
                // creation finds it on the normal search path.
                ReportResults(_bwInstall, RunProcess(String.Empty, "iisreset.exe", String.Empty));
            }
            catch (Exception ex)
            {
                ReportResults(_bwInstall, CreateResults("Run IISRESET", ex.Message, false));
            }

            // The drive root's copy of the settings holds the directory password: it is not left
            // behind once the features have read it.
            File.Delete(@"C:\HybridProviderSettings.xml");
        }

        /// <summary>
        /// Shared with the uninstall worker through UpdateProgress, so both sequences report in the
        /// same way.
        /// </summary>
        private void _bwInstall_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateProgress(e);
        }

        private void _bwInstall_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Refreshes the site list and plays the closing animations; an error that stopped the
            // work is shown.
            ProcessResults();
            EndAnimations();
            // e.Error is set only when an exception escaped DoWork, for example from the SPSite
            // calls outside the per-step try blocks.
            if (e.Error != null)
            {
                ShowError("Installation Error", e.Error.ToString());
            }
        }

        private void _bwUninstall_DoWork(object sender, DoWorkEventArgs e)
        {
            // Stands in until the saved settings load. If loading fails, this freshly constructed
            // object is what the rest of the removal uses.
            HybridProviderSettings settings = new HybridProviderSettings();
            string source = GetSource();

            string providerPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\FEATURES\HybridProvider");
            string profilerPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\FEATURES\HybridProfiler");
            string profilerLayoutPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\LAYOUTS\HybridProfiler");
            string rollerPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\FEATURES\HybridRoller");
            string ajaxPath = Path.Combine(settings.SharePointInstallationPath, @"TEMPLATE\FEATURES\AJAXInstaller");
            // These three checks are made before anything is deactivated, so the current web
            // application is still counted. When a check is true, the farm-wide parts of that
            // feature (uninstall, GAC removal, feature folders) are removed as well.
            bool isHybridProviderInstalledOnOnlyWebApp = FeatureHelpers.FeatureIsInstalledOnOnlyOneWebApp("HybridProvider");
            bool isHybridProfilerInstalledOnOnlyWebApp = FeatureHelpers.FeatureIsInstalledOnOnlyOneWebApp("HybridProfiler");
            bool isAJAXInstalledOnOnlyWebApp = FeatureHelpers.FeatureIsInstalledOnOnlyOneWebApp("AJAXInstaller");

            try
            {
                ReportProgress(_bwUninstall, "Loading Settings");
                // FileMode.Open throws when nothing was ever saved. The catch below records that
                // as a failed step, and removal continues with the default settings.
                using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream("HybridProviderSettings.xml", FileMode.Open))
                {

                    settings = HybridProviderSettings.DeserializeSettings(fs);

                    // The drive-root copy is recreated for this run, just as install does. It is
                    // deleted again at the end of the method.
                    using (StreamWriter sw = new StreamWriter(@"C:\HybridProviderSettings.xml"))
                    {
                        sw.Write(HybridProviderSettings.SerializeSettings(settings));
                    }
                }

                ReportResults(_bwUninstall, CreateResults("Load Settings", String.Format("Successfully loaded '{0}'.", Path.Combine(source, @"HybridProviderSettings.xml")), true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwUninstall, CreateResults("Load Settings", ex.Message, false));
            }

            // A web application chosen in the window overrides the saved one. An empty or null
            // argument keeps the saved URL.
            if (!String.IsNullOrEmpty(e.Argument as string))
            {
                settings.ServerURL = (string)e.Argument;
            }

            // Evaluated only after the URL is settled. Like the install worker, these SPSite calls
            // are outside any try block, so a bad URL ends the worker.
            string virtualDirectory = GetVirtualDirectoryPath(settings.ServerURL);
            bool ajaxFeatureInstalled = IsAJAXInstalledOnWebApp(settings);
            // stsadm is run from SharePoint's bin folder; the GAC steps later switch source back
            // to the installer's folder.
            source = Path.Combine(settings.SharePointInstallationPath, "bin");

            if (settings.InstallHybridProfiler)
            {
                ReportProgress(_bwUninstall, "Uninstalling Hybrid Profiler");
                // Deactivation always applies to this web application. The farm-wide uninstall
                // follows only when no other web application uses the feature.
                ReportResults(_bwUninstall, RunStsadmCommand(source, "deactivatefeature", String.Format("url \"{0}\"", settings.ServerURL), "HybridProfiler"));

                if (isHybridProfilerInstalledOnOnlyWebApp)
                {
                    ReportResults(_bwUninstall, RunStsadmCommand(source, "uninstallfeature", "force", "HybridProfiler"));
                }

                // Here the AJAX check means the feature is present now, so it is deactivated on
                // this web application.
                if (ajaxFeatureInstalled)
                {
                    ReportProgress(_bwUninstall, "Uninstalling AJAX");
                    ReportResults(_bwUninstall, RunStsadmCommand(source, "deactivatefeature", String.Format("url \"{0}\"", settings.ServerURL), "AJAXInstaller"));

                    if (isAJAXInstalledOnOnlyWebApp)
                    {
                        ReportResults(_bwUninstall, RunStsadmCommand(source, "uninstallfeature", "force", "AJAXInstaller"));
                    }
                }
            }

            ReportProgress(_bwUninstall, "Uninstalling Hybrid Roller");
            // Deactivation runs in the reverse of install order: profiler and AJAX first, then
            // roller, then provider. These stsadm calls have no try block of their own.
            ReportResults(_bwUninstall, RunStsadmCommand(source, "deactivatefeature", String.Format("url \"{0}\"", settings.ServerURL), "HybridRoller"));

            ReportProgress(_bwUninstall, "Uninstalling Hybrid Provider");
            ReportResults(_bwUninstall, RunStsadmCommand(source, "deactivatefeature", String.Format("url \"{0}\"", settings.ServerURL), "HybridProvider"));

            // The roller's farm-wide removal depends on the provider's check, so the two leave
            // together.
            if (isHybridProviderInstalledOnOnlyWebApp)
            {
                // Both features are uninstalled while their Feature.xml files still exist, because
                // the feature folders are deleted only later.
                ReportResults(_bwUninstall, RunStsadmCommand(source, "uninstallfeature", "force", "HybridRoller"));
                ReportResults(_bwUninstall, RunStsadmCommand(source, "uninstallfeature", "force", "HybridProvider"));

                try
                {
                    // When removing, UpdateDatabase ignores the path and runs a fixed DROP PROC
                    // statement.
                    UpdateDatabase(settings.SQLConnectionString, Path.Combine(source, "HybridProvider"), false);
                    ReportResults(_bwUninstall, CreateResults("Drop Stored Procedure", "Successfully dropped HybridProvider_ResetPassword.sql stored procedure.", true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwUninstall, CreateResults("Drop Stored Procedure", ex.Message, false));
                }
            }

            ReportProgress(_bwUninstall, "Uninstalling Assemblies");
            // gacutil calls run from the installer's own folder again.
            source = GetSource();
            if (isHybridProviderInstalledOnOnlyWebApp)
            {
                // "-uf" forces removal of each project assembly by name, whatever references other
                // installs hold on it.
                ReportResults(_bwUninstall, GACCatalystDotSharePointAssembly(source, "Authorization", false));
                ReportResults(_bwUninstall, GACCatalystDotSharePointAssembly(source, "Authentication", false));
                ReportResults(_bwUninstall, GACCatalystDotSharePointAssembly(source, "ActiveDirectory", false));
                ReportResults(_bwUninstall, GACCatalystDotSharePointAssembly(source, "Utilities", false));
                ReportResults(_bwUninstall, GACCatalystDotSharePointAssembly(source, "Web", false));
                // Not forced: a System.Core that the framework or another application installed
                // keeps its install reference and stays.
                ReportResults(_bwUninstall, RunProcess(source, "gacutil.exe", " -u System.Core"));
            }

            if (settings.InstallHybridProfiler)
            {
                if (isHybridProfilerInstalledOnOnlyWebApp)
                {
                    // The profiles assembly leaves only when no other web application still uses
                    // the profiler.
                    ReportResults(_bwUninstall, GACCatalystDotSharePointAssembly(source, "Profiles", false));
                }

                if (ajaxFeatureInstalled)
                {
                    if (isAJAXInstalledOnOnlyWebApp)
                    {
                        ReportResults(_bwUninstall, GACCatalystDotSharePointAssembly(source, "AJAX", false));
                        // Version is unused on removal, hence String.Empty. Both the runtime and
                        // the .Design assemblies are removed.
                        ReportResults(_bwUninstall, GACAJAXAssembly(source, String.Empty, false, false));
                        ReportResults(_bwUninstall, GACAJAXAssembly(source, String.Empty, true, false));
                    }
                }
            }

            // Feature folders are deleted only after the farm-wide uninstall above, and only when
            // this was the last web application using them.
            if (isHybridProviderInstalledOnOnlyWebApp)
            {
                try
                {
                    ReportProgress(_bwUninstall, "Removing Hybrid Roller Files");
                    if (Directory.Exists(rollerPath))
                    {
                        // The delete is recursive, so the Feature.xml and anything else in the
                        // folder go with it.
                        Directory.Delete(rollerPath, true);
                    }

                    ReportResults(_bwUninstall, CreateResults("Delete Feature Directory - Hybrid Roller", String.Format("Successfully deleted '{0}'.", rollerPath), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwUninstall, CreateResults("Delete Feature Directory - Hybrid Roller", ex.Message, false));
                }

                try
                {
                    ReportProgress(_bwUninstall, "Removing Hybrid Provider Files");
                    if (Directory.Exists(providerPath))
                    {
                        // The provider's feature folder goes the same way as the roller's, with
                        // its whole contents.
                        Directory.Delete(providerPath, true);
                    }

                    ReportResults(_bwUninstall, CreateResults("Delete Feature Directory - Hybrid Provider", String.Format("Successfully deleted '{0}'.", providerPath), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwUninstall, CreateResults("Delete Feature Directory - Hybrid Provider", ex.Message, false));
                }
            }

            try
            {
                source = Path.Combine(virtualDirectory, "UserLogin.aspx");
                // File.Delete does not throw for a missing file, so this reports success even when
                // no page was there. A missing folder does throw DirectoryNotFoundException.
                File.Delete(source);
                ReportResults(_bwUninstall, CreateResults("Delete Login Form", String.Format("Successfully deleted '{0}'.", source), true));
            }
            catch (Exception ex)
            {
                ReportResults(_bwUninstall, CreateResults("Delete Login Form", ex.Message, false));
            }

            if (settings.InstallHybridProfiler)
            {
                if (isHybridProfilerInstalledOnOnlyWebApp)
                {
                    try
                    {
                        ReportProgress(_bwUninstall, "Removing Hybrid Profiler Files");
                        if (Directory.Exists(profilerPath))
                        {
                            // The profiler's feature folder is removed only when no other web
                            // application uses the profiler.
                            Directory.Delete(profilerPath, true);
                        }

                        ReportResults(_bwUninstall, CreateResults("Delete Feature Directory - Hybrid Profiler", String.Format("Successfully deleted '{0}'.", profilerPath), true));
                    }
                    catch (Exception ex)
                    {
                        ReportResults(_bwUninstall, CreateResults("Delete Feature Directory  - Hybrid Profiler", ex.Message, false));
                    }

                    try
                    {
                        if (Directory.Exists(profilerLayoutPath))
                        {
                            // The profiler's LAYOUTS pages leave under the same condition as its
                            // feature folder.
                            Directory.Delete(profilerLayoutPath, true);
                        }

                        ReportResults(_bwUninstall, CreateResults("Delete User Info Directory", String.Format("Successfully deleted '{0}'.", profilerLayoutPath), true));
                    }
                    catch (Exception ex)
                    {
                        ReportResults(_bwUninstall, CreateResults("Delete User Info Directory", ex.Message, false));
                    }
                }

                try
                {
                    source = Path.Combine(virtualDirectory, @"bin\Catalyst.SharePoint.Controls.dll");
                    // The controls library in this web application's bin folder is deleted
                    // whenever the profiler option was saved, whatever other web applications use.
                    File.Delete(source);
                    ReportResults(_bwUninstall, CreateResults("Delete Catalyst.SharePoint.Controls Library", String.Format("Successfully deleted '{0}'.", source), true));
                }
                catch (Exception ex)
                {
                    ReportResults(_bwUninstall, CreateResults("Delete Catalyst.SharePoint.Controls Library", ex.Message, false));
                }

                if (ajaxFeatureInstalled)
                {
                    if (isAJAXInstalledOnOnlyWebApp)
                    {
                        try
                        {
                            ReportProgress(_bwUninstall, "Removing AJAX Installer Files");
                            if (Directory.Exists(ajaxPath))
                            {
                                // The AJAX feature folder is deleted only when the feature is
                                // present now and this web application is its last user.
                                Directory.Delete(ajaxPath, true);
                            }

                            ReportResults(_bwUninstall, CreateResults("Delete Feature Directory - AJAX Installer", String.Format("Successfully deleted '{0}'.", ajaxPath), true));
                        }
                        catch (Exception ex)
                        {
                            ReportResults(_bwUninstall, CreateResults("Delete Feature Directory  - AJAX Installer", ex.Message, false));
                        }
                    }
                }
            }

            //IISReset
            try
            {
                ReportProgress(_bwUninstall, "Executing IISRESET");
                // Same iisreset step as at the end of install.
                ReportResults(_bwUninstall, RunProcess(String.Empty, "iisreset.exe", String.Empty));
            }
            catch (Exception ex)
            {
                ReportResults(_bwUninstall, CreateResults("Run IISRESET", ex.Message, false));
            }

            // The drive root's copy of the settings holds the directory password: it is not left
            // behind once the features have read it.
            File.Delete(@"C:\HybridProviderSettings.xml");
        }

        /// <summary>
        /// Shares UpdateProgress with the install worker.
        /// </summary>
        private void _bwUninstall_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateProgress(e);
        }

        private void _bwUninstall_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // WorkerDone runs the same two steps as the install completion handler.
            WorkerDone();
            if (e.Error != null)
            {
                ShowError("Uninstallation Error", e.Error.ToString());
            }
        }

        private void daFinal_Completed(object sender, EventArgs e)
        {
            // Runs after the closing rotation started in EndAnimations, which begins one second in
            // and lasts one more second.
            grdProgress.Visibility = Visibility.Hidden;
        }

        private void UpdateProgress(ProgressChangedEventArgs e)
        {
            // UserState decides the update: a string becomes the status line, a RunProcessResult
            // is added to the results list, and anything else is ignored.
            if (e.UserState is String)
            {
                tbProgress.Text = e.UserState.ToString();
            }
            else if (e.UserState is RunProcessResult)
            {
                // Runs on the window's thread, so adding to the shared results collection here
                // does not race with the worker.
                GetResults().Add((RunProcessResult)e.UserState);
            }
        }

        private void WorkerDone()
        {
            ProcessResults();
            EndAnimations();
        }

        private void RecalculateCenters()
        {
            // These are the window's half-sizes. For an 800x600 window with a 200x100 progress
            // grid, the transforms pivot on (400, 300) and the grid is placed at left 300, top
            // 250.
            double width = this.ActualWidth / 2;
            double height = this.ActualHeight / 2;

            rtCanvas.CenterX = width;
            rtCanvas.CenterY = height;

            stCanvas.CenterX = width;
            stCanvas.CenterY = height;

            // The grid's own half-size is subtracted so that its middle, not its corner, lands on
            // the window's centre.
            Canvas.SetLeft(grdProgress, width - (grdProgress.ActualWidth / 2));
            Canvas.SetTop(grdProgress, height - (grdProgress.ActualHeight / 2));
        }

        private void DoSlideAnimation(double hybridProviderPosition, double hybridProfilerPosition)
        {
            // Neither animation sets a Duration, so each uses the WPF default of one second.
            DoubleAnimation daX = new DoubleAnimation();
            DoubleAnimation daXP = new DoubleAnimation();

            // An exact comparison works because the only callers pass the literal 1000. That value
            // means the editor is leaving view and should be hidden when it arrives.
            if (hybridProfilerPosition.Equals(1000.0))
            {
                daXP.Completed += new EventHandler(daHybridProfiler_Completed);
            }

            daX.To = hybridProviderPosition;
            daXP.To = hybridProfilerPosition;

            // Both panels slide horizontally at the same time, animating Canvas.Left.
            spHybridProvider.BeginAnimation(Canvas.LeftProperty, daX);
            spHybridProfiler.BeginAnimation(Canvas.LeftProperty, daXP);
        }

        private String FixADConnectionString()
        {
            String url = txtADConnectionString.Text;

            if (!url.StartsWith("LDAP://"))
            {
                if (url.StartsWith("ldap://"))
                {
                    url = url.Replace("ldap://", String.Empty);
                }

                url = String.Format("LDAP://{0}", url);
            }

            return url;
        }

        private RunProcessResult GACCatalystDotSharePointAssembly(string source, string name, bool install)
        {
            if (install)
            {
                // Installing takes a file name, so ".dll" is appended. For example, "Web" gives "
                // -if Catalyst.SharePoint.Web.dll".
                return RunProcess(source, "gacutil.exe", String.Format(" -if Catalyst.SharePoint.{0}.dll", name));
            }
            else
            {
                // Removal takes an assembly name, so no extension is used. For example, "Web"
                // gives " -uf Catalyst.SharePoint.Web".
                return RunProcess(source, "gacutil.exe", String.Format(" -uf Catalyst.SharePoint.{0}", name));
            }
        }

        private RunProcessResult GACAJAXAssembly(string source, string version, bool isDesign, bool install)
        {
            if (install)
            {
                // The path is relative, and isDesign picks the design-time assembly. For example,
                // ("1.0", false) gives " -if AJAXInstaller\1.0\System.Web.Extensions.dll".
                return RunProcess(source, "gacutil.exe", String.Format(" -if AJAXInstaller\\{0}\\System.Web.Extensions{1}.dll", version, isDesign ? ".Design" : String.Empty));
            }
            else
            {
                // Removal passes only the simple name and is not forced: gacutil removes the
                // versions of System.Web.Extensions (or the .Design assembly) that no installer or
                // other application holds a reference to. The version argument is unused here,
                // which is why uninstall passes String.Empty.
                return RunProcess(source, "gacutil.exe", String.Format(" -u System.Web.Extensions{0}", isDesign ? ".Design" : String.Empty));
            }
        }

        private RunProcessResult RunStsadmCommand(string source, string command, string args, string featureName)
        {
            return RunProcess(source, "stsadm.exe", String.Format(" -o {0} -filename {1}\\Feature.xml -{2}", command, featureName, args));
        }

        private RunProcessResult RunProcess(string source, string processName, string args)
        {
            // Redirecting output requires UseShellExecute to be false. That setting also means the
            // executable is located from the combined path rather than through shell file
            // associations.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(source, processName), args);
            RunProcessResult result = new RunProcessResult();

            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            info.RedirectStandardError = true;

            // The subject records the exact command line, so each entry in the results list shows
            // which tool ran and with what arguments.
            result.Subject = String.Format("{0} {1}", processName, info.Arguments);

            // Process.Start throws, for example when the executable is missing. Callers rely on
            // their own try blocks to turn that into a failed result.
            Process p = Process.Start(info);

            // The method blocks until the tool exits. Output is read afterwards, so the worker
            // waits for every step in turn.
            p.WaitForExit();

            // Both streams are read in full. Only one of them ends up in the result, depending on
            // the outcome.
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();

            // Success needs an exit code of 0 and nothing written to standard error.
            if (String.IsNullOrEmpty(error) && p.ExitCode == 0)
            {
                result.Message = output;
                result.Succeeded = true;
            }
            else
            {
                result.Message = error;
                result.Succeeded = false;
            }

            return result;
        }

        /// <summary>
        /// Wraps a step that ran inside this process in the same result shape as a tool run, so the
        /// results list treats both alike.
        /// </summary>
        private RunProcessResult CreateResults(string subject, string message, bool succeeded)
        {
            RunProcessResult result = new RunProcessResult();

            result.Message = message;
            result.Subject = subject;
            result.Succeeded = succeeded;

            return result;
        }

        /// <summary>
        /// Returns the IIS folder of the web application's Default zone. GetIisSettingsWithFallback
        /// supplies settings from another zone when Default has none.
        /// </summary>
        private string GetVirtualDirectoryPath(string url)
        {
            // This starting value is replaced on every path that returns, because an SPSite
            // failure throws out of the method instead.
            string path = @"C:\inetpub\wwwroot\wss\VirtualDirectories\80";

            using (SPSite site = new SPSite(url))
            {
                path = site.WebApplication.GetIisSettingsWithFallback(SPUrlZone.Default).Path.FullName;
            }

            return path;
        }

        private HybridProviderSettings GetSettings()
        {
            // This is the object held in the window's resources, not a copy, so setting ADPassword
            // changes the shared settings.
            HybridProviderSettings settings = GetObjectFromResource<HybridProviderSettings>("_settings");

            // PasswordBox.Password is not a dependency property and cannot be data-bound, so it is
            // copied across by hand.
            settings.ADPassword = txtAdminPassword.Password;

            return settings;
        }

        private void SetSettings(HybridProviderSettings settings)
        {
            // The stored settings object is replaced, and the password box is refilled by hand for
            // the same reason it is read by hand in GetSettings.
            this.Resources["_settings"] = settings;
            txtAdminPassword.Password = settings.ADPassword;
        }

        private void LoadSettings()
        {
            try
            {
                // Reads the same isolated storage file that the install worker writes.
                using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream("HybridProviderSettings.xml", FileMode.Open))
                {
                    HybridProviderSettings settings = HybridProviderSettings.DeserializeSettings(fs);
                    SetSettings(settings);
                }
            }
            catch { }
        }

        private void BuildSiteCombo()
        {
            // The list is rebuilt on every call, so sites added by an install appear after each
            // worker run.
            cboServer.ItemsSource = HybridProviderSettings.GetAllSites();

            if (cboServer.SelectedItem == null)
            {
                // With nothing selected and no saved URL known, the saved settings are reloaded
                // instead of selecting anything.
                if (String.IsNullOrEmpty(GetSettings().ServerURL))
                {
                    LoadSettings();
                    return;
                }

                // Selects the entry whose value matches the saved URL. If no entry matches,
                // nothing is selected.
                cboServer.SelectedValue = GetSettings().ServerURL;
            }
        }

        private void BuildTypeCombo()
        {
            // Appends three entries to the "_types" resource. The constructor calls this once, and
            // every further call would add the same three again.
            HybridPropertyTypeCollection types = GetObjectFromResource<HybridPropertyTypeCollection>("_types");
            HybridPropertyType type = new HybridPropertyType();

            // Each type pairs a display name with the control type name that the profile property
            // will use.
            type.Name = "String";
            type.FQN = "Catalyst.SharePoint.Controls.StringControl, Catalyst.SharePoint.Controls, Version=2.0.0.0, Culture=neutral, PublicKeyToken=695a890c7040b3c0";
            types.Add(type);

            type = new HybridPropertyType();
            type.Name = "Email";
            type.FQN = "Catalyst.SharePoint.Controls.EmailControl, Catalyst.SharePoint.Controls, Version=2.0.0.0, Culture=neutral, PublicKeyToken=695a890c7040b3c0";
            types.Add(type);

            type = new HybridPropertyType();
            type.Name = "Picture";
            type.FQN = "Catalyst.SharePoint.Controls.PictureControl, Catalyst.SharePoint.Controls, Version=2.0.0.0, Culture=neutral, PublicKeyToken=695a890c7040b3c0";
            types.Add(type);
        }

        private HybridPropertyCollection GetProperties()
        {
            // Returns the live list inside the shared settings, so adds and deletes made by
            // callers change what install will save.
            HybridProviderSettings settings = GetObjectFromResource<HybridProviderSettings>("_settings");

            return settings.ProfileProperties;
        }

        private Guid GetIdFromSender(object sender)
        {
            // The cast requires both that the sender is a Button and that its Tag holds a Guid;
            // either mismatch throws.
            return (Guid)((Button)sender).Tag;
        }

        private T GetObjectFromResource<T>(string key)
        {
            try
            {
                // A missing key gives null, which casts to null for a class type. A value of the
                // wrong type throws, and the catch turns that into default(T).
                return (T)this.Resources[key];
            }
            catch
            {
                return default(T);
            }
        }

        private void ProcessResults()
        {
            // Shown while the site list is rebuilt after a worker finishes.
            tbProgress.Text = "Processing Results...";
            BuildSiteCombo();
        }

        private Duration GetSecondDuration(double seconds)
        {
            // Wraps a number of seconds as an animation Duration.
            return new Duration(TimeSpan.FromSeconds(seconds));
        }

        private void BeginAnimations()
        {
            // Results from the previous run are cleared before the new run starts adding to the
            // list.
            grdProgress.Visibility = Visibility.Visible;
            tbProgress.Text = "Installing Hybrid Provider...";
            GetResults().Clear();

            DoubleAnimation da = new DoubleAnimation();

            //RotateAnimation
            da.To = 359;
            // With no Duration set, each turn takes the default one second and repeats until
            // EndAnimations replaces it.
            da.RepeatBehavior = RepeatBehavior.Forever;
            rtCanvas.BeginAnimation(RotateTransform.AngleProperty, da);

            //ScaleAnimation
            da = new DoubleAnimation();

            // The canvas shrinks to a tenth of its size over one second while the progress grid
            // fades in.
            da.To = 0.1;
            da.Duration = GetSecondDuration(1);

            stCanvas.BeginAnimation(ScaleTransform.ScaleXProperty, da);
            stCanvas.BeginAnimation(ScaleTransform.ScaleYProperty, da);

            //OpacityAnimation
            da = new DoubleAnimation();

            da.To = 1;
            da.Duration = GetSecondDuration(1);

            // The progress grid fades to full opacity over the same second as the shrink.
            grdProgress.BeginAnimation(FrameworkElement.OpacityProperty, da);
        }

        private void EndAnimations()
        {
            // The results panel is shown and slid to 5 within a tenth of a second, while the main
            // panel is hidden and moved down to 1000.
            spResults.Visibility = Visibility.Visible;
            spHybridProvider.Visibility = Visibility.Hidden;

            DoubleAnimation da = new DoubleAnimation();

            da.Duration = GetSecondDuration(0.1);
            da.To = 5;
            spResults.BeginAnimation(Canvas.TopProperty, da);

            da = new DoubleAnimation();

            da.Duration = GetSecondDuration(0.1);
            da.To = 1000;
            spHybridProvider.BeginAnimation(Canvas.TopProperty, da);

            //ScaleAnimations
            da = new DoubleAnimation();

            // Scale and opacity return to full size and zero over one second, reversing
            // BeginAnimations.
            da.To = 1;
            da.Duration = GetSecondDuration(1);

            stCanvas.BeginAnimation(ScaleTransform.ScaleXProperty, da);
            stCanvas.BeginAnimation(ScaleTransform.ScaleYProperty, da);

            //FadeAnimation
            da = new DoubleAnimation();

            da.To = 0;
            da.Duration = GetSecondDuration(1);

            grdProgress.BeginAnimation(FrameworkElement.OpacityProperty, da);

            //RotateAnimation
            DoubleAnimation da2 = new DoubleAnimation();

            da2.Completed += new EventHandler(daFinal_Completed);
            // The rotation back to 0 starts one second in, after the scale and fade have finished.
            da2.BeginTime = GetSecondDuration(1).TimeSpan;
            da2.To = 0;

            // Compose adds this animation to the running endless rotation instead of replacing it
            // outright, and its completion hides the grid.
            rtCanvas.BeginAnimation(RotateTransform.AngleProperty, da2, HandoffBehavior.Compose);
        }

        private void ReportProgress(BackgroundWorker bw, string message)
        {
            // A trailing ellipsis is added, so "Saving Settings" shows as "Saving Settings...".
            // The percentage is always 0, since only UserState carries meaning.
            bw.ReportProgress(0, String.Format("{0}...", message));
        }

        private void ReportResults(BackgroundWorker bw, RunProcessResult result)
        {
            // Goes through the same channel as status strings. UpdateProgress tells the two apart
            // by type.
            bw.ReportProgress(0, result);
        }

        private ResultCollection GetResults()
        {
            return GetObjectFromResource<ResultCollection>("_results");
        }

        private void ShowError(string subject, string message)
        {
            // Despite its name, this is the single message box used for every notice, error or
            // not, always with an Information icon.
            MessageBox.Show(this, message, subject, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private bool IsAJAXInstalledOnWebApp(HybridProviderSettings settings)
        {
            // The SPSite is disposed as soon as the check returns. A URL that does not resolve
            // throws to the caller.
            using (SPSite site = new SPSite(settings.ServerURL))
            {
                // Checks the AJAX feature on the web application that owns the site, not on the
                // site itself.
                return FeatureHelpers.IsFeatureInstalled(site.WebApplication, "AJAXInstaller");
            }
        }

        private void UpdateDatabase(string connectionString, string path, bool trueToAddFalseToRemove)
        {
            // Adding runs the whole script file as one command. Removing runs a fixed drop
            // statement, and path is then unused.
            string sql = String.Empty;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // The connection is opened before the script is read, so a bad connection string
                // fails first.
                conn.Open();

                if (trueToAddFalseToRemove)
                {
                    using (StreamReader sr = new StreamReader(Path.Combine(path, "HybridProvider_ResetPassword.sql")))
                    {
                        sql = sr.ReadToEnd();
                    }
                }
                else
                {
                    sql = "DROP PROC HybridProvider_ResetPassword";
                }

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    // The script or drop statement is executed once; any SQL error throws to the
                    // caller's try block, which records a failed step.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private string GetSource()
        {
            // Removes the executable's name from its full path, leaving its folder with a trailing
            // separator. For example, "D:\Setup\HybridProviderInstaller.exe" becomes "D:\Setup\".
            return Assembly.GetExecutingAssembly().Location.Replace("HybridProviderInstaller.exe", String.Empty);
        }
    }
}
