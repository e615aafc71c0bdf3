/*
 * Supplies ControllerEngine's shared instance through IWrapperControllerEngine; GetInstance is
 * virtual, so subclasses can return another engine.
 */
namespace Miletia.Manager.Engine.EngineWrapper
{
    public class WrapperControllerEngine : IWrapperControllerEngine
    {
        public virtual IControllerEngine GetInstance()
        {
            return ControllerEngine.Instance;
        }
    }
}
