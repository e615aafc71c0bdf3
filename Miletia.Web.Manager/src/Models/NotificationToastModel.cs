namespace Miletia.Web.Manager.Models
{
    public class NotificationToastModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Message { get; set; }
    }
}
