/*
 * Builds, once per process, a catalogue of reportable entity types and their properties, with
 * localized help text for each. The lazily created singleton maps every RequestEntity name it
 * walks to a type, putting the root entity types of enabled plugins in place of Plugin. It then
 * turns each type not marked NotReportingExportable into a ReportingProperty tree by reflection,
 * recursing into properties whose type, or first generic argument, derives from Entity.
 * GetDocumentation returns a top-level node by simple type name, and each node reads its texts
 * from Localization under IDs built from type and property names.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.PluginsEngine;

namespace Miletia.ReportingEngine
{
    public class ReportingDocumentation
    {
        /// <summary>
        /// Volatile together with the double-checked lock below lets the constructor run once under
        /// concurrent first access, and lets other threads see the finished object without taking
        /// the lock.
        /// </summary>
        protected static volatile ReportingDocumentation instance;
        protected static readonly object objectLock = new object();

        /// <summary>
        /// Top-level nodes keyed by entity type name, kept sorted by key.
        /// </summary>
        private IDictionary<string, ReportingProperty> reportingProperties;

        public static ReportingDocumentation Instance
        {
            // Every read goes through LoadDocumentation, so the first access pays for the
            // reflection walk and the plugin query.
            get { return LoadDocumentation(); }
        }

        public static ReportingDocumentation LoadDocumentation()
        {
            if (instance == null)
            {
                lock (objectLock)
                {
                    if (instance == null)
                    {
                        instance = new ReportingDocumentation();
                    }
                }
            }
            return instance;
        }

        private IList<Type> entitiesType { get; set; }

        private ReportingDocumentation()
        {
            entitiesType = new List<Type>();

            foreach (string supportedRequestEntity in Enum.GetNames(typeof (RequestEntity)))
            {
                RequestEntity requestEntity = (RequestEntity) Enum.Parse(typeof (RequestEntity), supportedRequestEntity);
                // Plugin stands for every enabled plugin, and their root entity types are
                // added in its place.
                if (requestEntity != RequestEntity.Plugin)
                {
                    entitiesType.Add(EntityUtils.GetType(requestEntity));
                }
                else
                {
                    // A transaction of its own is opened only to list enabled plugins, and it is
                    // closed once their types are collected.
                    DaoFactory daoFactory = new DaoFactory();
                    DaoTransaction daoTransaction = daoFactory.CreateDaoTransaction();

                    foreach (PluginPoco plugin in daoFactory.CreateDaoPlugin(daoTransaction).GetAllEnabled())
                    {
                        // Plugins without an IPluginDao extension contribute no type.
                        Dao.Repository.IPluginDao pluginDao = PluginsManager.Instance.GetPluginExtension<Dao.Repository.IPluginDao>(plugin.PluginIdentifier);
                        if (pluginDao != null)
                        {
                            entitiesType.Add(pluginDao.GetRootEntityType());
                        }
                    }
                    daoTransaction.CloseSession();
                    // The break ends the walk over RequestEntity, so names that Enum.GetNames
                    // yields after Plugin, which it orders by underlying value, are not visited.
                    break;
                }
            }

            reportingProperties = new SortedDictionary<string, ReportingProperty>();
            foreach (Type entity in entitiesType)
            {
                if (entity.GetCustomAttributes(typeof(NotReportingExportableAttribute), true).Length == 0)
                {
                    // IDs follow ReportingDoc_<Type>: a type named Host gets ReportingDoc_Host,
                    // and its property Name gets ReportingDoc_Host_Name in LoadProperty.
                    string documentationID = string.Format("ReportingDoc_{0}", entity.Name);
                    ReportingProperty reportingProperty = new ReportingProperty(entity.Name, documentationID);

                    object[] customAttributesOperators = entity.GetCustomAttributes(typeof(ReportingOperatorsAttribute), true);
                    // Operators are taken only when exactly one ReportingOperators attribute is
                    // found; with none or several they stay null.
                    if (customAttributesOperators.Length == 1)
                    {
                        ReportingOperatorsAttribute reportingOperator = customAttributesOperators[0] as ReportingOperatorsAttribute;
                        if (reportingOperator != null)
                        {
                            reportingProperty.Operators = reportingOperator.Operators;
                        }
                    }

                    LoadProperty(entity, reportingProperty);

                    // When two types share a simple name, for example two plugin root types, the
                    // first one reached is kept.
                    if (!reportingProperties.ContainsKey(entity.Name))
                    {
                        reportingProperties.Add(entity.Name, reportingProperty);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a child node for each public property not marked NotReportingExportable, recursing
        /// for Entity-typed ones. IDs use the type passed in, so a Host property Disk of type Disk
        /// is ReportingDoc_Host_Disk, while Disk's own properties become
        /// ReportingDoc_Disk_&lt;Property&gt;.
        /// </summary>
        private void LoadProperty(Type entity, ReportingProperty reportingProperty)
        {
            foreach (System.Reflection.PropertyInfo propertyInfo in entity.GetProperties())
            {
                if (propertyInfo.GetCustomAttributes(typeof(NotReportingExportableAttribute), true).Length == 0)
                {
                    string documentationId = string.Format("ReportingDoc_{0}_{1}", entity.Name, propertyInfo.Name);
                    ReportingProperty subReportingProperty = new ReportingProperty(propertyInfo.Name, documentationId);

                    object[] customAttributesOperators = propertyInfo.GetCustomAttributes(typeof(ReportingOperatorsAttribute), true);
                    if (customAttributesOperators.Length == 1)
                    {
                        ReportingOperatorsAttribute reportingOperator = customAttributesOperators[0] as ReportingOperatorsAttribute;
                        if (reportingOperator != null)
                        {
                            subReportingProperty.Operators = reportingOperator.Operators;
                        }
                    }

                    Type subEntity = propertyInfo.PropertyType;
                    if (subEntity.IsGenericType)
                    {
                        // Only the first generic argument is inspected: IList<Disk> is treated as
                        // Disk, and Nullable<int> as int, which is not an Entity, so no recursion
                        // follows.
                        subEntity = subEntity.GetGenericArguments()[0];
                    }

                    if (subEntity.IsSubclassOf(typeof (Entity)))
                    {
                        LoadProperty(subEntity, subReportingProperty);
                    }

                    reportingProperty.AddProperty(subReportingProperty);
                }
            }
        }

        /// <summary>
        /// Matches on the simple type name only and returns null for types not in the catalogue,
        /// including excluded ones.
        /// </summary>
        public static ReportingProperty GetDocumentation(Type documentedType)
        {
            if (Instance != null)
            {
                ReportingProperty reportingPropertieInfo = null;
                if (Instance.reportingProperties.ContainsKey(documentedType.Name))
                {
                    reportingPropertieInfo = Instance.reportingProperties[documentedType.Name];
                }
                return reportingPropertieInfo;
            }
            return null;
        }
    }

    /// <summary>
    /// A documentation node holding a name, a localization ID, optional operator names and child
    /// nodes sorted by name.
    /// </summary>
    public class ReportingProperty
    {
        private IDictionary<string, ReportingProperty> reportingProperties;

        public string Name { get; private set; }
        public string DocumentationID { get; private set; }

        public ReportingProperty(string name, string documentationID)
        {
            Name = name;
            DocumentationID = documentationID;
            reportingProperties = new SortedDictionary<string, ReportingProperty>();
            Documentation = Localization.Instance[DocumentationID];
            // The Localization indexer marks a missing key by returning the ID between colons,
            // e.g. :ReportingDoc_Host:, which is what every lookup in this class tests for. The
            // fallback text is a format string given the node name as its first argument.
            if (Documentation == string.Format(":{0}:", DocumentationID))
            {
                Documentation = string.Format(Localization.Instance["ReportingDoc_DocumentationNotAvailable"], Name);
            }
        }

        public string Documentation { get; set; }
        public string[] Operators { get; set; }

        /// <summary>
        /// Read afresh on every access. A missing &lt;ID&gt;_Value key gives an empty string, as do
        /// the Example_Operator and Example_Value lookups, while Example falls back to generic
        /// text.
        /// </summary>
        public string Value
        {
            get
            {
                string valueDocumentation = Localization.Instance[string.Format("{0}_Value", DocumentationID)];
                if (valueDocumentation == string.Format(":{0}_Value:", DocumentationID))
                {
                    valueDocumentation = string.Empty;
                }
                return valueDocumentation;
            }
        }

        public string Example
        {
            get
            {
                string exampleDocumentation = Localization.Instance[string.Format("{0}_Example", DocumentationID)];
                if (exampleDocumentation == string.Format(":{0}_Example:", DocumentationID))
                {
                    exampleDocumentation = string.Format(Localization.Instance["ReportingDoc_ExampleDocumentationNotAvailable"], Name);
                }
                return exampleDocumentation;
            }
        }

        public string Example_Operator
        {
            get
            {
                string operatorDocumentation = Localization.Instance[string.Format("{0}_Example_Operator", DocumentationID)];
                if (operatorDocumentation == string.Format(":{0}_Example_Operator:", DocumentationID))
                {
                    operatorDocumentation = string.Empty;
                }
                return operatorDocumentation;
            }
        }

        public string Example_Value
        {
            get
            {
                string operatorValue = Localization.Instance[string.Format("{0}_Example_Value", DocumentationID)];
                if (operatorValue == string.Format(":{0}_Example_Value:", DocumentationID))
                {
                    operatorValue = string.Empty;
                }
                return operatorValue;
            }
        }

        /// <summary>
        /// Children are keyed by name with Dictionary.Add, so adding a second child with the same
        /// name throws ArgumentException.
        /// </summary>
        public void AddProperty(ReportingProperty reportingProperty)
        {
            reportingProperties.Add(reportingProperty.Name, reportingProperty);
        }

        public int Count
        {
            get { return reportingProperties.Count; }
        }

        /// <summary>
        /// Returns the live dictionary, so changes made through it alter this node.
        /// </summary>
        public IDictionary<string, ReportingProperty> Properties
        {
            get { return reportingProperties; }
        }
    }
}
