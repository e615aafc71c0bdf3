/*
 * Observer contract: Tick does the work, while Ratio and IsAvailable gate scheduling.
 */
namespace Miletia.Engine.Pulse
{
    public interface IPulseObserver
    {
        int Ratio { get; set; }
        bool IsAvailable { get; set; }

        bool Tick();
    }
}
