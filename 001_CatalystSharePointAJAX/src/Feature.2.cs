using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;
using Catalyst.SharePoint.Authentication;

namespace Catalyst.SharePoint.AJAX
{
    /// <summary>
    /// Configuration and Attributes for the AJAX libraries.
    /// </summary>
    public class Feature : SPFeatureReceiver
    {
        /// <summary>
        /// Activation adds every entry; deactivation below runs the same steps with the flag off to
        /// remove them.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The parent is cast with "as", so a feature not scoped to a web application passes
            // null to the update.
            UpdateWebConfigFile(properties.Feature.Parent as SPWebApplication, true);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            UpdateWebConfigFile(properties.Feature.Parent as SPWebApplication, false);
        }

        /// <summary>
        /// Parses all web.config files in all zones of all web application where this feature is scoped
        /// </summary>
        private void UpdateWebConfigFile(SPWebApplication app, bool trueToAddFalseToRemove)
        {
            // Shared sequence number passed by reference to every helper call so each modification
            // gets its own value in the order it is built.
            uint counter = 0;
            SPWebConfigModification cfgModification;


            if (trueToAddFalseToRemove)
            {
                // The pages/controls section is only created on activation so the tag prefix
                // entries below have a parent node; it is left in place on deactivation.
                cfgModification = FeatureHelpers.CreateSection("controls", "configuration/system.web/pages", ref counter);
                FeatureHelpers.AddMod(app, cfgModification, false);
            }


            //Reference Assemblies
            FeatureHelpers.BuildAssembly("System.Web.Extensions, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref counter, false);
            // Every version from 1.0 to 3.6 is listed, so pages compiled against any of them
            // resolve, and deactivation removes all of them again.
            FeatureHelpers.BuildAssembly("System.Web.Extensions.Design, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref counter, false);

            FeatureHelpers.BuildAssembly("System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref counter, false);
            FeatureHelpers.BuildAssembly("System.Web.Extensions.Design, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref counter, false);

            //This assembly is for VS2010
            FeatureHelpers.BuildAssembly("System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref counter, false);
            FeatureHelpers.BuildAssembly("System.Web.Extensions.Design, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref counter, false);

            //Add 3.6
            FeatureHelpers.AddOrRemoveMod(app, "add[@path='*.asmx']",
                "configuration/system.web/httpHandlers", "<add verb=\"*\" path=\"*.asmx\" validate=\"false\" type=\"System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref counter, trueToAddFalseToRemove, false);
            FeatureHelpers.AddOrRemoveMod(app, "add[@path='*_AppService.axd']",
                "configuration/system.web/httpHandlers", "<add verb=\"*\" path=\"*_AppService.axd\" validate=\"false\" type=\"System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref counter, trueToAddFalseToRemove, false);
            FeatureHelpers.AddOrRemoveMod(app, "add[@path='ScriptResource.axd']",
                "configuration/system.web/httpHandlers", "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" validate=\"false\" type=\"System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref counter, trueToAddFalseToRemove, false);
            FeatureHelpers.AddOrRemoveMod(app, "add[@name='ScriptModule']",
                "configuration/system.web/httpModules", "<add name=\"ScriptModule\" type=\"System.Web.Handlers.ScriptModule, System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref counter, trueToAddFalseToRemove, false);
            FeatureHelpers.AddOrRemoveMod(app, "add[@namespace='System.Web.UI']",
                "configuration/system.web/pages/controls", "<add tagPrefix=\"asp\" namespace=\"System.Web.UI\" assembly=\"System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref counter, trueToAddFalseToRemove, false);
            FeatureHelpers.AddOrRemoveMod(app, "add[@namespace='System.Web.UI.WebControls']",
                "configuration/system.web/pages/controls", "<add tagPrefix=\"asp\" namespace=\"System.Web.UI.WebControls\" assembly=\"System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref counter, trueToAddFalseToRemove, false);


            //Do a binding redirect
            string assemblyStart = @"<assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">";
            string assemblyModification = @"
      <dependentAssembly>
        <assemblyIdentity name=""System.Web.Extensions"" publicKeyToken=""31bf3856ad364e35"" />
        <bindingRedirect oldVersion=""1.0.0.0-3.5.0.0"" newVersion=""3.6.0.0"" />
      </dependentAssembly>
      <dependentAssembly>
        <assemblyIdentity name=""System.Web.Extensions.Design"" publicKeyToken=""31bf3856ad364e35"" />
        <bindingRedirect oldVersion=""1.0.0.0-3.5.0.0"" newVersion=""3.6.0.0"" />
      </dependentAssembly>";

            // Binding redirects are written straight into each web.config rather than queued as
            // modifications, so the same flag drives both adding and removing them here.
            FeatureHelpers.ManuallyUpdateAllWebDotConfigs(app, assemblyStart, assemblyModification, trueToAddFalseToRemove);
            // Queued modifications must be applied before the web application is saved, or the
            // removals and additions never reach the web.config files.
            FeatureHelpers.ApplyMods(app);
            // Persists the web application, including its modification list, after all entries
            // have been added or removed.
            app.Update(true);
        }


        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
