/*
 * Switches a SharePoint web application's role handling on feature activation and deactivation.
 * Each path first sets the default zone's role manager name, then adds or removes the web.config
 * modifications built in UpdateWebConfigFile through FeatureHelpers. It then saves the application
 * and the central administration application and provisions the application again. Install and
 * uninstall do nothing.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Catalyst.SharePoint.Authentication;

namespace Catalyst.SharePoint.Authorization
{
    /// <summary>
    /// Web-application scoped receiver: activation registers HybridRoller in web.config and as the
    /// default zone's role manager; deactivation removes both.
    /// </summary>
    public class Feature : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication app = properties.Feature.Parent as SPWebApplication;
            SPIisSettings iis = app.GetIisSettingsWithFallback(SPUrlZone.Default);
            // This name must match the defaultProvider value and the providers entry written
            // below, or the zone names a provider that is not configured.
            iis.RoleManager = "HybridRoller";
            UpdateWebConfigFile(app, true);
            // This saves the changed zone setting.
            app.Update(true);
            app.GetCentralAdminWebApp().Update(true);
            app.Provision();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication app = properties.Feature.Parent as SPWebApplication;
            // The zone no longer names HybridRoller, whose entries are removed below.
            app.GetIisSettingsWithFallback(SPUrlZone.Default).RoleManager = string.Empty;
            UpdateWebConfigFile(app, false);
            app.Update(true);
            app.GetCentralAdminWebApp().Update(true);
            app.Provision();
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        private void UpdateWebConfigFile(SPWebApplication app, bool trueToAddFalseToRemove)
        {
            // Passed by reference to every helper call, so each modification takes the next
            // sequence number, starting from zero.
            uint nextAvailableSequence = 0;

            // The roleManager and providers sections are created only on activation. On
            // deactivation the entries inside them are removed but the sections stay.
            if (trueToAddFalseToRemove)
            {
                FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("roleManager", "configuration/system.web", ref nextAvailableSequence), true);
                FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("providers", "configuration/system.web/roleManager", ref nextAvailableSequence), true);
            }

            FeatureHelpers.BuildAssembly("Catalyst.SharePoint.Authorization, Version=2.0.0.0, Culture=neutral, PublicKeyToken=695a890c7040b3c0", app, trueToAddFalseToRemove, ref nextAvailableSequence);
            // HybridRoller reads this value as the number of hours before its cached directory
            // data expires.
            FeatureHelpers.BuildAppSetting("HybridProvider_RollerExpirationHours", "12", app, trueToAddFalseToRemove, ref nextAvailableSequence);

            FeatureHelpers.AddOrRemoveMod(app, "enabled",
                    "configuration/system.web/roleManager",
                    "true",
                    SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute,
                    ref nextAvailableSequence,
                    trueToAddFalseToRemove);

            FeatureHelpers.AddOrRemoveMod(app, "defaultProvider",
                    "configuration/system.web/roleManager",
                    "HybridRoller",
                    SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute,
                    ref nextAvailableSequence,
                    trueToAddFalseToRemove);

            // For EnsureChildNode the name is an XPath under the given path that identifies the
            // node, which is how an existing entry is found.
            FeatureHelpers.AddOrRemoveMod(app, 
                "add[@name='HybridRoller']",
                "configuration/system.web/roleManager/providers",
                "<add name=\"HybridRoller\" type=\"Catalyst.SharePoint.Authorization.HybridRoller\" />",
                SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                ref nextAvailableSequence,
                trueToAddFalseToRemove);

            FeatureHelpers.ApplyMods(app);
        }
    }
}
