using System.Runtime.InteropServices;

namespace WUApiLib
{
    /// <summary>
    /// Interop declaration of the Windows Update Agent IAutomaticUpdates dual interface. Members
    /// keep the type library's vtable order up to ServiceEnabled, the one SecurityProvider reads.
    /// </summary>
    [ComImport, Guid("673425BF-C082-4C7C-BDFD-569464B8E0CE"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAutomaticUpdates
    {
        void DetectNow();

        void Pause();

        void Resume();

        void ShowSettingsDialog();

        object Settings { [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        bool ServiceEnabled { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
    }

    /// <summary>
    /// The AutomaticUpdates coclass (CLSID BFE18E9C-6D87-4450-B37C-E02F0B373803).
    /// </summary>
    [ComImport, Guid("673425BF-C082-4C7C-BDFD-569464B8E0CE"), CoClass(typeof(AutomaticUpdatesClass))]
    public interface AutomaticUpdates : IAutomaticUpdates
    {
    }

    [ComImport, Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803"), ClassInterface(ClassInterfaceType.None)]
    public class AutomaticUpdatesClass
    {
    }
}
