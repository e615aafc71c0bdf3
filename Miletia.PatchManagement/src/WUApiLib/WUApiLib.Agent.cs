
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace WUApiLib
{
    /// <summary>
    /// The rest of the Windows Update Agent interop that the patch management and the Windows
    /// adapter call, in the style of WUApiLib.cs. Only the members called are declared, so the
    /// interfaces are IDispatch-only: each call goes by its DispId and the vtable order does not
    /// count (IUpdateDownloader and IUpdateInstaller are the exceptions, see there). Guids and
    /// DispIds are those of the type library.
    /// </summary>
    [ComImport, Guid("673425BF-C082-4C7C-BDFD-569464B8E0CE"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IAutomaticUpdates
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
        void DetectNow();
        [DispId(0x60020006)]
        bool ServiceEnabled { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020006)]
            get; }
    }

    /// <summary>
    /// Members an interface adds to the one it extends are numbered from 0x60030001 (one level
    /// down), 0x60060001 for IUpdate5 (four levels down).
    /// </summary>
    [ComImport, Guid("4A2F5C31-CFD9-410E-B7FB-29A653973A0F"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IAutomaticUpdates2 : IAutomaticUpdates
    {
        [DispId(0x60030001)]
        IAutomaticUpdatesResults Results { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030001)]
            get; }
    }

    /// <summary>
    /// The AutomaticUpdates coclass: its default interface is IAutomaticUpdates2, whose Guid it
    /// carries; new AutomaticUpdates() creates AutomaticUpdatesClass by its CLSID.
    /// </summary>
    [ComImport, Guid("4A2F5C31-CFD9-410E-B7FB-29A653973A0F"), CoClass(typeof(AutomaticUpdatesClass)), TypeIdentifier]
    public interface AutomaticUpdates : IAutomaticUpdates2
    {
    }

    [ComImport, Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803"), ClassInterface(ClassInterfaceType.None)]
    public class AutomaticUpdatesClass
    {
    }

    [ComImport, Guid("816858A4-260D-4260-933A-2585F1ABC76B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdateSession
    {
        [DispId(0x60020001)]
        string ClientApplicationID { [param: In, MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            set; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IUpdateSearcher CreateUpdateSearcher();
    }

    [ComImport, Guid("816858A4-260D-4260-933A-2585F1ABC76B"), CoClass(typeof(UpdateSessionClass)), TypeIdentifier]
    public interface UpdateSession : IUpdateSession
    {
    }

    [ComImport, Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateSessionClass
    {
    }

    [ComImport, Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdateSearcher
    {
        [DispId(0x60020003)]
        bool IncludePotentiallySupersededUpdates { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020003)]
            set; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020008)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IUpdateHistoryEntryCollection QueryHistory([In] int startIndex, [In] int count);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020009)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ISearchResult Search([In, MarshalAs(UnmanagedType.BStr)] string criteria);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000B)]
        int GetTotalHistoryCount();
    }

    [ComImport, Guid("46297823-9940-4C09-AED9-CD3EA6D05968"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdateIdentity
    {
        [DispId(0x60020002)]
        int RevisionNumber { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020002)]
            get; }
        [DispId(0x60020003)]
        string UpdateID { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            get; }
    }

    [ComImport, Guid("EFF90582-2DDC-480F-A06D-60F3FBC362C3"), DefaultMember("Item"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IStringCollection : IEnumerable
    {
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)] new IEnumerator GetEnumerator();
        [DispId(0x60020001)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
    }

    /// <summary>
    /// Title is the default member (DispId 0). Dates arrive as DATE and sizes as DECIMAL.
    /// </summary>
    [ComImport, Guid("6A92B07A-D821-4682-B423-5C805022CC4D"), DefaultMember("Title"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdate
    {
        [DispId(0)]
        string Title { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            get; }
        [DispId(0x60020001)]
        bool AutoSelectOnWebSites { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
        [DispId(0x60020004)]
        ICategoryCollection Categories { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            get; }
        [DispId(0x60020008)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020008)]
            get; }
        [DispId(0x60020009)]
        bool EulaAccepted { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020009)]
            get; }
        [DispId(0x6002000A)]
        string EulaText { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000A)]
            get; }
        [DispId(0x6002000C)]
        IUpdateIdentity Identity { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000C)]
            get; }
        [DispId(0x6002000E)]
        IInstallationBehavior InstallationBehavior { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000E)]
            get; }
        [DispId(0x60020010)]
        bool IsDownloaded { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020010)]
            get; }
        [DispId(0x60020012)]
        bool IsInstalled { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020012)]
            get; }
        [DispId(0x60020013)]
        bool IsMandatory { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020013)]
            get; }
        [DispId(0x60020014)]
        bool IsUninstallable { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020014)]
            get; }
        [DispId(0x60020016)]
        DateTime LastDeploymentChangeTime { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020016)]
            get; }
        [DispId(0x60020017)]
        decimal MaxDownloadSize { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020017)]
            get; }
        [DispId(0x60020019)]
        IStringCollection MoreInfoUrls { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020019)]
            get; }
        [DispId(0x6002001A)]
        string MsrcSeverity { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002001A)]
            get; }
        [DispId(0x60020021)]
        IStringCollection SupersededUpdateIDs { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020021)]
            get; }
        [DispId(0x60020023)]
        UpdateType Type { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020023)]
            get; }
        [DispId(0x60020025)]
        IInstallationBehavior UninstallationBehavior { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020025)]
            get; }
        /// <summary>
        /// AcceptEula is 0x60020027, one below KBArticleIDs although it follows it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020027)]
        void AcceptEula();
        [DispId(0x60020028)]
        IStringCollection KBArticleIDs { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020028)]
            get; }
        [DispId(0x60020029)]
        DeploymentAction DeploymentAction { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020029)]
            get; }
    }

    /// <summary>
    /// Read through "update as IUpdate2", so only the members it adds are declared.
    /// </summary>
    [ComImport, Guid("144FE9B0-D23D-4A8B-8634-FB4457533B7A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdate2
    {
        [DispId(0x60030001)]
        bool RebootRequired { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030001)]
            get; }
        [DispId(0x60030002)]
        bool IsPresent { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030002)]
            get; }
        [DispId(0x60030003)]
        IStringCollection CveIDs { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030003)]
            get; }
    }

    [ComImport, Guid("C1C2F21A-D2F4-4902-B5C6-8A081C19A890"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdate5
    {
        [DispId(0x60060001)]
        AutoSelectionMode AutoSelection { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60060001)]
            get; }
        [DispId(0x60060002)]
        AutoDownloadMode AutoDownload { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60060002)]
            get; }
    }

    [ComImport, Guid("07F7438C-7709-4CA5-B518-91279288134E"), DefaultMember("Item"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdateCollection : IEnumerable
    {
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)] new IEnumerator GetEnumerator();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
        int Add([In, MarshalAs(UnmanagedType.Interface)] IUpdate value);
    }

    /// <summary>
    /// The UpdateCollection coclass, which the callers fill with a collection initializer.
    /// </summary>
    [ComImport, Guid("07F7438C-7709-4CA5-B518-91279288134E"), CoClass(typeof(UpdateCollectionClass)), TypeIdentifier]
    public interface UpdateCollection : IUpdateCollection
    {
    }

    [ComImport, Guid("13639463-00DB-4646-803D-528026140D88"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateCollectionClass
    {
    }

    [ComImport, Guid("BE56A644-AF0E-4E0E-A311-C1D8E695CBFF"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdateHistoryEntry
    {
        [DispId(0x60020001)]
        UpdateOperation Operation { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
        [DispId(0x60020002)]
        OperationResultCode ResultCode { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020002)]
            get; }
        [DispId(0x60020003)]
        int HResult { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            get; }
        [DispId(0x60020004)]
        DateTime Date { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            get; }
        [DispId(0x60020005)]
        IUpdateIdentity UpdateIdentity { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020005)]
            get; }
        [DispId(0x60020006)]
        string Title { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020006)]
            get; }
        [DispId(0x60020007)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)]
            get; }
        [DispId(0x60020009)]
        string ClientApplicationID { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020009)]
            get; }
        [DispId(0x6002000A)]
        ServerSelection ServerSelection { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x6002000A)]
            get; }
        [DispId(0x6002000B)]
        string ServiceID { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000B)]
            get; }
        [DispId(0x6002000E)]
        string SupportUrl { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000E)]
            get; }
    }

    [ComImport, Guid("C2BFB780-4539-4132-AB8C-0A8772013AB6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdateHistoryEntry2
    {
        [DispId(0x60030001)]
        ICategoryCollection Categories { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030001)]
            get; }
    }

    [ComImport, Guid("A7F04F3C-A290-435B-AADF-A116C3357A5C"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IUpdateHistoryEntryCollection
    {
        [DispId(0)]
        IUpdateHistoryEntry this[int index] { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            get; }
    }

    [ComImport, Guid("FA565B23-498C-47A0-979D-E7D5B1813360"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IDownloadCompletedCallbackArgs
    {
    }

    [ComImport, Guid("250E2106-8EFB-4705-9653-EF13C581B6A1"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IInstallationCompletedCallbackArgs
    {
    }

    /// <summary>
    /// Dual, called through the vtable: Updates is a [propput] of an interface, which a call by
    /// DispId may send as a put by reference that the member does not take. So every member up to
    /// EndDownload is declared, in the type library's order.
    /// </summary>
    [ComImport, Guid("68F1C6F9-7ECC-4666-A464-247FE12496C3"), InterfaceType(ComInterfaceType.InterfaceIsDual), TypeIdentifier]
    public interface IUpdateDownloader
    {
        [DispId(0x60020001)]
        string ClientApplicationID { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; [param: In, MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            set; }
        [DispId(0x60020002)]
        bool IsForced { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020002)]
            get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020002)]
            set; }
        /// <summary>
        /// A DownloadPriority value (1 low, 2 normal, 3 high).
        /// </summary>
        [DispId(0x60020003)]
        int Priority { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            set; }
        [DispId(0x60020004)]
        UpdateCollection Updates { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            get; [param: In, MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            set; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020005)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDownloadJob BeginDownload([In, MarshalAs(UnmanagedType.IUnknown)] object onProgressChanged, 
            [In, MarshalAs(UnmanagedType.IUnknown)] object onCompleted, 
            [In, MarshalAs(UnmanagedType.Struct)] object state);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020006)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDownloadResult Download();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDownloadResult EndDownload([In, MarshalAs(UnmanagedType.Interface)] IDownloadJob value);
    }

    [ComImport, Guid("68F1C6F9-7ECC-4666-A464-247FE12496C3"), CoClass(typeof(UpdateDownloaderClass)), TypeIdentifier]
    public interface UpdateDownloader : IUpdateDownloader
    {
    }

    [ComImport, Guid("5BAF654A-5A07-4264-A255-9FF54C7151E7"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateDownloaderClass
    {
    }

    /// <summary>
    /// Dual for the same reason as IUpdateDownloader, with every member up to EndInstall. The
    /// type library puts ParentWindow's put before its get, and the accessors keep that order.
    /// </summary>
    [ComImport, Guid("7B929C68-CCDC-4226-96B1-8724600B54C2"), InterfaceType(ComInterfaceType.InterfaceIsDual), TypeIdentifier]
    public interface IUpdateInstaller
    {
        [DispId(0x60020001)]
        string ClientApplicationID { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; [param: In, MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            set; }
        [DispId(0x60020002)]
        bool IsForced { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020002)]
            get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020002)]
            set; }
        [DispId(0x60020003)]
        IntPtr ParentHwnd { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            set; }
        [DispId(0x60020004)]
        object ParentWindow { [param: In, MarshalAs(UnmanagedType.IUnknown)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            set; [return: MarshalAs(UnmanagedType.IUnknown)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            get; }
        [DispId(0x60020005)]
        UpdateCollection Updates { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020005)]
            get; [param: In, MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020005)]
            set; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020006)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IInstallationJob BeginInstall([In, MarshalAs(UnmanagedType.IUnknown)] object onProgressChanged, 
            [In, MarshalAs(UnmanagedType.IUnknown)] object onCompleted, 
            [In, MarshalAs(UnmanagedType.Struct)] object state);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IInstallationJob BeginUninstall([In, MarshalAs(UnmanagedType.IUnknown)] object onProgressChanged, 
            [In, MarshalAs(UnmanagedType.IUnknown)] object onCompleted, 
            [In, MarshalAs(UnmanagedType.Struct)] object state);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020008)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IInstallationResult EndInstall([In, MarshalAs(UnmanagedType.Interface)] IInstallationJob value);
    }

    [ComImport, Guid("7B929C68-CCDC-4226-96B1-8724600B54C2"), CoClass(typeof(UpdateInstallerClass)), TypeIdentifier]
    public interface UpdateInstaller : IUpdateInstaller
    {
    }

    [ComImport, Guid("D2E0FE7F-D23E-48E1-93C0-6FA8CC346474"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateInstallerClass
    {
    }

    /// <summary>
    /// Without TypeIdentifier, unlike the others: the compiler hides a type that carries it from
    /// other assemblies, and the Windows adapter (Miletia.Adapter.Windows.Common) names this one.
    /// </summary>
    [ComImport, Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISystemInformation
    {
        [DispId(0x60020002)]
        bool RebootRequired { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020002)]
            get; }
    }

    /// <summary>
    /// The SystemInformation coclass (CLSID C01B9BA0-BEA7-41BA-B604-D0A36F469133), which the
    /// Windows adapter creates from its CLSID and casts to this interface.
    /// </summary>
    [ComImport, Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B"), CoClass(typeof(SystemInformationClass))]
    public interface SystemInformation : ISystemInformation
    {
    }

    [ComImport, Guid("C01B9BA0-BEA7-41BA-B604-D0A36F469133"), ClassInterface(ClassInterfaceType.None)]
    public class SystemInformationClass
    {
    }
}
