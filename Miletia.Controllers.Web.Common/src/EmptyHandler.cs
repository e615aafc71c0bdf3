/*
 * Declares a delegate type that takes no arguments and returns nothing.
 */
namespace Miletia.Controllers.Web.Common
{
    public delegate void EmptyHandler();
}
