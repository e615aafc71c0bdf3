namespace Miletia.Web.Manager
{
    using System.Web;
    using Miletia.Common.Serialization;

    /// <summary>
    /// Model of an actionqueued
    /// </summary>
    public class ActionQueued
    {
        /// <summary>
        /// Action for the queued Action
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// The context for the queued Action
        /// </summary>
        public Wrapper ActionWrapper { get; set; }

        /// <summary>
        /// the Context of the web
        /// </summary>
        public HttpContext Context { get; set; }
    }
}
