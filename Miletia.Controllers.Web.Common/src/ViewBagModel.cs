namespace Miletia.Controllers.Web.Common
{
    public class ViewBagModel
    {
        public string ManagerVersion { get; set; }
        public string Copyright { get; set; }
    }
}
