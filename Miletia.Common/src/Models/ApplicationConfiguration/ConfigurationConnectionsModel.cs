/*
 * A serializable list of connection models that also carries a message number, text and parameters
 * next to its items.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    [Serializable()]
    public class ConfigurationConnectionsModel : List<ConfigurationConnectionModel>, IModelList<ConfigurationConnectionModel>
    {
        public Int32 MessageNumber { get; set; }

        public String Message { get; set; }

        public String[] MessageParams { get; set; }
    }    
}
