/*
 * Holds an application launch request, a Path and a Parameters string, next to the usual message
 * number, text and parameters.
 */
using System;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    [Serializable()]
    public class LaunchApplicationModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Path { get; set; }

        public String Parameters { get; set; }

        public String Message { get; set; }
    }    
}
