/*
 * Declares one accessor through which callers obtain an IControllerEngine instance.
 */
namespace Miletia.Manager.Engine.EngineWrapper
{
    public interface IWrapperControllerEngine
    {
        IControllerEngine GetInstance();
    }
}
