namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    ///  Json format for Info
    /// </summary>
    public class JsonInfo
    {
        /// <summary>
        /// name
        /// </summary>
        public string name;

        /// <summary>
        /// version
        /// </summary>
        public string version;

        /// <summary>
        /// device count
        /// </summary>
        public int device_count;

        /// <summary>
        /// license total
        /// </summary>
        public int license_total;

        /// <summary>
        /// license use
        /// </summary>
        public int license_use;

        /// <summary>
        /// license available
        /// </summary>
        public int license_available;

        /// <summary>
        /// license nb
        /// </summary>
        public int license_nb;
    }
}
