/*
 * Class attribute recording a view file and a controller file; both are fixed through the
 * constructor because their setters are private.
 */
using System;

namespace Miletia.Common.Command
{
    [AttributeUsage(AttributeTargets.Class)]
    public class Mvc : Attribute
    {
        public string View { get; private set; }
        public string Controller { get; private set; }

        /// <summary>
        ///   Initialize
        /// </summary>
        /// <param name="view">File of view</param>
        /// <param name="controller">File of controller</param>
        public Mvc(string view, string controller)
        {
            this.View = view;
            this.Controller = controller;
        }
    }
}
