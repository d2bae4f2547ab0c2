// Stand-in for SharePoint's features: definitions installed from TEMPLATE\FEATURES\NAME\Feature.xml
// under the farm's "12" folder, activated on a web application by calling the receiver they name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);
        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);
        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);
        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }

    public sealed class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature)
        {
            Definition = definition;
            Feature = feature;
        }

        public SPFeatureDefinition Definition { get; private set; }
        public SPFeature Feature { get; private set; }
    }

    [DataContract(IsReference = true)]
    public sealed class SPFeatureDefinition
    {
        [DataMember] public Guid Id { get; internal set; }
        [DataMember] public string DisplayName { get; internal set; }
        [DataMember] public string Scope { get; internal set; }
        [DataMember] public string ReceiverAssembly { get; internal set; }
        [DataMember] public string ReceiverClass { get; internal set; }

        internal SPFeatureReceiver CreateReceiver()
        {
            if (string.IsNullOrEmpty(ReceiverClass))
                return null;
            return (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(ReceiverClass + ", " + ReceiverAssembly, true));
        }
    }

    public sealed class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        private readonly SPFarm _farm;

        internal SPFeatureDefinitionCollection(SPFarm farm) { _farm = farm; }

        public SPFeatureDefinition this[Guid id] { get { return _farm.Definitions.FirstOrDefault(d => d.Id == id); } }

        public SPFeatureDefinition this[string displayName] { get { return _farm.Definitions.FirstOrDefault(d => d.DisplayName == displayName); } }

        /// <summary>Installs the feature whose manifest lies at this path under TEMPLATE\FEATURES.</summary>
        public SPFeatureDefinition Add(string relativePathToFeatureManifest, Guid solutionId, bool force)
        {
            // solutionId is never read in this stub, so the installed feature is tied to no
            // solution, unlike SharePoint, which records the solution that deploys the feature.
            string file = Path.Combine(_farm.HivePath, "TEMPLATE", "FEATURES", relativePathToFeatureManifest.Replace('\\', '/'));
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement e = doc.DocumentElement;
            SPFeatureDefinition definition = new SPFeatureDefinition
            {
                Id = new Guid(e.GetAttribute("Id")),
                DisplayName = e.GetAttribute("Title"),
                Scope = e.GetAttribute("Scope"),
                ReceiverAssembly = e.GetAttribute("ReceiverAssembly"),
                ReceiverClass = e.GetAttribute("ReceiverClass")
            };
            SPFeatureDefinition existing = this[definition.Id];
            if (existing != null && !force)
                throw new SPException(string.Format("A feature with ID {0} has already been installed in this farm.", definition.Id));
            _farm.Definitions.Remove(existing);
            _farm.Definitions.Add(definition);
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureInstalled(new SPFeatureReceiverProperties(definition, null));
            _farm.Save();
            return definition;
        }

        /// <summary>
        /// The force argument is ignored in this stub, so an exception from the receiver stops the
        /// uninstall, unlike SharePoint, where force lets the uninstall go on despite errors.
        /// </summary>
        public void Remove(Guid id, bool force)
        {
            SPFeatureDefinition definition = this[id];
            if (definition == null)
                throw new SPException(string.Format("Feature '{0}' is not installed in this farm.", id));
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureUninstalling(new SPFeatureReceiverProperties(definition, null));
            _farm.Definitions.Remove(definition);
            _farm.Save();
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator() { return _farm.Definitions.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    [DataContract(IsReference = true)]
    public sealed class SPFeature
    {
        [DataMember] private Guid _definitionId;
        [DataMember] private SPWebApplication _parent;

        internal SPFeature(SPFeatureDefinition definition, SPWebApplication parent)
        {
            _definitionId = definition.Id;
            _parent = parent;
        }

        public Guid DefinitionId { get { return _definitionId; } }
        public SPFeatureDefinition Definition { get { return _parent.Farm.FeatureDefinitions[_definitionId]; } }
        public object Parent { get { return _parent; } }
    }

    /// <summary>The features activated on a web application.</summary>
    public sealed class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly SPWebApplication _app;

        internal SPFeatureCollection(SPWebApplication app) { _app = app; }

        public int Count { get { return _app.FeatureList.Count; } }

        public SPFeature this[Guid featureId] { get { return _app.FeatureList.FirstOrDefault(f => f.DefinitionId == featureId); } }

        public SPFeature Add(Guid featureId) { return Add(featureId, false); }

        /// <summary>Activates the feature: it joins the collection, then its receiver runs.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = _app.Farm.FeatureDefinitions[featureId];
            if (definition == null)
                throw new SPException(string.Format("Feature '{0}' is not installed in this farm, and can not be added to this scope.", featureId));
            if (this[featureId] != null && !force)
                throw new SPException(string.Format("Feature '{0}' is already activated at scope '{1}'.", featureId, _app.Url));
            SPFeature feature = this[featureId];
            if (feature == null)
            {
                feature = new SPFeature(definition, _app);
                _app.FeatureList.Add(feature);
            }
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureActivated(new SPFeatureReceiverProperties(definition, feature));
            _app.Farm.Save();
            return feature;
        }

        /// <summary>Deactivates the feature: its receiver runs while it is still active, then it goes.</summary>
        public void Remove(Guid featureId, bool force)
        {
            // The force argument is ignored in this stub, so an exception from FeatureDeactivating
            // leaves the feature active, unlike SharePoint, where force lets the deactivation go
            // on despite errors.
            SPFeature feature = this[featureId];
            if (feature == null)
                throw new SPException(string.Format("Feature '{0}' is not activated at this scope.", featureId));
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature.Definition, feature));
            _app.FeatureList.Remove(feature);
            _app.Farm.Save();
        }

        public IEnumerator<SPFeature> GetEnumerator() { return _app.FeatureList.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
