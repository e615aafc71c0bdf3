/*
 * Configuration section with one required "type" attribute, converted from a type name to a
 * System.Type by TypeNameConverter. ServerAdministration instantiates that type as its IServer.
 */
namespace Miletia.Web.Server.Administration
{
    using System;
    using System.ComponentModel;
    using System.Configuration;

    public class ServerAdministrationSection : ConfigurationSection
    {
        [TypeConverter(typeof(TypeNameConverter))]
        [ConfigurationProperty("type", DefaultValue = null, IsRequired = true)]
        public Type Type
        {
            get
            {
                return (Type)this["type"];
            }

            set
            {
                this["type"] = value;
            }
        }
    }
}
