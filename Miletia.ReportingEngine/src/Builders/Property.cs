/*
 * Describes one reportable column: its localization key, display and filter flags, optional nested
 * sub-properties and the CLR type name. The main constructor derives the date and interval-filter
 * flags from the given type, and IsInsideCollection combines the collection and counter flags.
 */
namespace Miletia.ReportingEngine.Builders
{
    using System;
    using System.Collections.Generic;

    public class Property
    {
        public string Name;
        public bool DevicesList;
        public bool DevicesListFilter;
        public bool Hidden;
        public string LocalizationKey;

        public bool CanBeIntervalFilter;
        public bool IsDateTime;
        public string GroupName;
        public bool NeedJoin;
        public string[] WorkableValues;

        public bool InsideCollection;
        public bool UseContains;
        public bool IsCounter;

        public IDictionary<string, Property> Properties;
        public string PropertyType;

        public Property(Type type, bool devicesList, string propNameTranslationKey = null)
        {
            // A null type (the header constructor) leaves PropertyType null and both derived flags
            // false.
            PropertyType = type != null ? type.FullName : null;
            DevicesList = devicesList;
            LocalizationKey = propNameTranslationKey;
            IsDateTime = (type == typeof(DateTime) || type == typeof(DateTime?));
            // Only DateTime, DateTime?, int, int? and long qualify; other types, including long?,
            // are not interval filters unless a caller sets the flag afterwards.
            CanBeIntervalFilter = IsDateTime || (type == typeof(int) || type == typeof(int?) || type == typeof(Int64));
            NeedJoin = true;
            DevicesListFilter = true;
        }

        /// <summary>
        /// Header property of an inventory collection: it has no type of its own.
        /// </summary>
        public Property(bool isObligatory, string resourcesKeyIfHeader)
            : this(null, isObligatory, resourcesKeyIfHeader)
        {
        }

        public bool IsInsideCollection()
        {
            // A counter is never reported as inside a collection, even when InsideCollection is
            // set.
            return !IsCounter && InsideCollection;
        }
    }
}
