using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Catalyst.SharePoint.Authentication;
using SPConfigModType = Microsoft.SharePoint.Administration.SPWebConfigModification.SPWebConfigModificationType;

namespace Catalyst.SharePoint.AJAX
{
   /// <summary>
   /// Adds or removes the Ajax web.config entries for the SPWebApplication 
   /// the feature is activated on, using the shared feature helpers.
   /// </summary>
   public class Feature : SPFeatureReceiver
   {
      public override void FeatureActivated(SPFeatureReceiverProperties properties)
      {
         // Parent is cast with as, so a feature scoped to anything other than a web application
         // passes null here.
         UpdateWebConfigFile(properties.Feature.Parent as SPWebApplication, true);
      }

      public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
      {
         // The same routine runs with false, removing what activation added, except the
         // pages/controls section, which is only ever added.
         UpdateWebConfigFile(properties.Feature.Parent as SPWebApplication, false);
      }

      /// <summary>
      /// Installing and uninstalling need no work, because all changes depend on a particular web
      /// application.
      /// </summary>
      public override void FeatureInstalled(SPFeatureReceiverProperties properties)
      {
      }

      public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
      {
      }

      private void UpdateWebConfigFile(SPWebApplication app, bool trueToAddFalseToRemove)
      {
         // The helpers advance this shared weight through ref, so each modification gets the next
         // value in call order.
         uint weight = 0;
         // only add the new configuration if the feature is activated, not if it's being deactivated
         if (trueToAddFalseToRemove == true)
            // Ensure the pages/controls section exists in web.config
            FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("controls", 
               "configuration/system.web/pages", ref weight), false);

         // It appears we need a ScriptModule entry for each version of Ajax that might be on the server. 
         // This has to do with the way .NET 3.5 backwards compatible support for List.ForEach was 
         // implemented. The ASP.NET AJAX extensions assembly gets loaded the first time someone 
         // calls List.<T>.ForEach. If an Ajax version older than 3.5 (3.6? this stuff is all in flux) 
         // is the first assembly loaded, then attempting to load the Page with Ajax controls will fail 
         // with an assembly bind exception. 
         FeatureHelpers.BuildAssembly("System.Web.Extensions, Version=1.0.61025.0, " +
            "Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref weight, false);
          FeatureHelpers.BuildAssembly("System.Web.Extensions.Design, Version=1.0.61025.0, " +
            "Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref weight, false);
         FeatureHelpers.BuildAssembly("System.Web.Extensions, Version=3.5.0.0, " +
            "Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref weight, false);
         FeatureHelpers.BuildAssembly("System.Web.Extensions.Design, Version=3.5.0.0, " +
            "Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref weight, false);
         FeatureHelpers.BuildAssembly("System.Web.Extensions, Version=3.6.0.0, " +
            "Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref weight, false);
         FeatureHelpers.BuildAssembly("System.Web.Extensions.Design, Version=3.6.0.0, " +
            "Culture=neutral, PublicKeyToken=31BF3856AD364E35", app, trueToAddFalseToRemove, ref weight, false);

         // These are the default handlers added by the configuration section 
         // in machine.config
         FeatureHelpers.AddOrRemoveMod(app, "add[@path='*.asmx']",
            "configuration/system.web/httpHandlers", "<add verb=\"*\" path=\"*.asmx\" " +
            "validate=\"false\" type=\"System.Web.Script.Services.ScriptHandlerFactory, " +
            "System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />",
            SPConfigModType.EnsureChildNode, ref weight, trueToAddFalseToRemove, false);

         // Each handler or module is matched by the XPath in the first string argument, which must
         // pick out the same element that the XML fragment creates so that removal finds it again.
         FeatureHelpers.AddOrRemoveMod(app, "add[@path='*_AppService.axd']",
            "configuration/system.web/httpHandlers", "<add verb=\"*\" path=\"*_AppService.axd\" " +
            "validate=\"false\" type=\"System.Web.Script.Services.ScriptHandlerFactory, " +
            "System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />",
            SPConfigModType.EnsureChildNode, ref weight, trueToAddFalseToRemove, false);
         FeatureHelpers.AddOrRemoveMod(app, "add[@path='ScriptResource.axd']",
            "configuration/system.web/httpHandlers", "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" " +
            "validate=\"false\" type=\"System.Web.Handlers.ScriptResourceHandler, " +
            "System.Web.Extensions, Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />",
            SPConfigModType.EnsureChildNode, ref weight, trueToAddFalseToRemove, false);
         FeatureHelpers.AddOrRemoveMod(app, "add[@name='ScriptModule']",
            "configuration/system.web/httpModules", "<add name=\"ScriptModule\" " +
            "type=\"System.Web.Handlers.ScriptModule, System.Web.Extensions, " +
            "Version=3.6.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />",
            SPConfigModType.EnsureChildNode, ref weight, trueToAddFalseToRemove, false);

      // These are the default controls added by machine.config. These are doubled in /configSections/
      // SafeControls from machine.config but missing here. Adding them here as a safety measure.
      FeatureHelpers.AddOrRemoveMod(app, "add[@namespace='System.Web.UI']",
            "configuration/system.web/pages/controls", "<add tagPrefix=\"asp\" " +
            "namespace=\"System.Web.UI\" assembly=\"System.Web.Extensions, Version=3.6.0.0, Culture=neutral, " +
            "PublicKeyToken=31BF3856AD364E35\" />", 
            SPConfigModType.EnsureChildNode, ref weight, trueToAddFalseToRemove, false);
      // These control registrations go under pages/controls, the section that is created only on
      // activation.
      FeatureHelpers.AddOrRemoveMod(app, "add[@namespace='System.Web.UI.WebControls']",
            "configuration/system.web/pages/controls", "<add tagPrefix=\"asp\" " +
            "namespace=\"System.Web.UI.WebControls\" assembly=\"System.Web.Extensions, Version=3.6.0.0, " +
            "Culture=neutral, PublicKeyToken=31BF3856AD364E35\" />", 
            SPConfigModType.EnsureChildNode, ref weight, trueToAddFalseToRemove, false);
      
      // Add redirect binding to solve the Ajax version assembly bind issue.
      string beginBindingRedirect = "<assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">";
      string bindingRedirect = "" +
         "\r\n      <dependentAssembly>" +
         "\r\n        <assemblyIdentity name=\"System.Web.Extensions\" publicKeyToken=\"31bf3856ad364e35\" />" +
         "\r\n        <bindingRedirect oldVersion=\"1.0.0.0-3.5.0.0\" newVersion=\"3.6.0.0\" />" +
         "\r\n      </dependentAssembly>" +
         "\r\n      <dependentAssembly>" +
         "\r\n        <assemblyIdentity name=\"System.Web.Extensions.Design\" publicKeyToken=\"31bf3856ad364e35\" />" +
         "\r\n        <bindingRedirect oldVersion=\"1.0.0.0-3.5.0.0\" newVersion=\"3.6.0.0\" />" +
         "\r\n      </dependentAssembly>";

      // Enumerate web application and add the binding redirects. This can't be done via the SPWebConfigModifications 
      // class because if ID already exists is update the element which will add the "oldVersion" attribute that 
      // gets rendered as bindingRedirect oldVersion=""
      foreach (SPIisSettings settings in app.IisSettings.Values)
      {
         // Each zone of the web application has its own IIS settings and its own web.config, so
         // every one is edited.
         String path = Path.Combine(settings.Path.ToString(), "web.config");

         string importXml = string.Empty;
         // The reader is closed before the writer opens the same path, so the two never hold the
         // file at once.
         using (StreamReader reader = new StreamReader(path))
         {
            importXml = reader.ReadToEnd();
         }

         if (trueToAddFalseToRemove == true)
         {
            // The redirects are inserted only when the exact block is not already present, so
            // activating twice leaves a single copy. They go straight after the assemblyBinding
            // opening tag, so a file without that exact opening tag is written back unchanged.
            if (importXml.IndexOf(bindingRedirect) == -1)
               importXml = importXml.Replace(beginBindingRedirect, string.Format("{0}{1}", beginBindingRedirect, 
                  bindingRedirect));
         }
         else
         {
            // Removal only matches the exact block text that activation inserted, so if the
            // strings or line breaks above change, redirects written by an older activation stay
            // in the file.
            importXml = importXml.Replace(bindingRedirect, string.Empty);
         }
         
         // The file is rewritten even when nothing changed. Passing false for append replaces the
         // whole file with the edited text.
         using (StreamWriter writer = new StreamWriter(path, false))
         {
            writer.Write(importXml);
         }
      }

      // Direct file edits above are made before the queued modifications are applied, and
      // app.Update(true) then saves the web application so the changes reach the farm.
      FeatureHelpers.ApplyMods(app);
      // Update the farm
      app.Update(true);
      }
   }
}
