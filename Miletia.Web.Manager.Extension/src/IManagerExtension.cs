/*
 * Every extension exposes the manager that hosts it through Manager.
 */
namespace Miletia.Web.Manager.Extension
{
    public interface IManagerExtension
    {
        IManager Manager { get; }
    }
}
