/*
 * Declares embedded COM interop types for the Windows Update Agent API. They cover categories,
 * search results, download and installation jobs with their progress and results, and the
 * single-method callbacks that receive a job plus an args object. Each member is InternalCall with
 * no managed body, so the runtime forwards every call to the COM object, by DispId or vtable slot
 * as the interface type decides. COM BSTRs arrive as string and VARIANTs as object. Enum-typed
 * members carry their integer values straight into the matching enums.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace WUApiLib
{
    /// <summary>
    /// This is an embedded interop type. With ComImport and TypeIdentifier, the runtime matches it
    /// by Guid to the same interface embedded in other assemblies. The Guid and every DispId must
    /// stay as the type library defines them. Gaps in the DispIds are members not declared here;
    /// an interface with such gaps, or with members out of the type library's order, is
    /// IDispatch-only, so its calls go by DispId and not by vtable slot.
    /// </summary>
    [ComImport, Guid("E7A4D634-7942-4DD9-A111-82228BA33901"), TypeIdentifier]
    public interface IAutomaticUpdatesResults
    {
        /// <summary>
        /// Returned as a VARIANT. A date arrives as a boxed DateTime, and an empty VARIANT arrives
        /// as null, so callers must check before unboxing.
        /// </summary>
        [DispId(0x60020001)]
        object LastSearchSuccessDate { [return: MarshalAs(UnmanagedType.Struct)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
    }

    /// <summary>
    /// An embedded enum is matched by this scope Guid and full name rather than by a Guid
    /// attribute.
    /// </summary>
    [TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.DownloadPhase")]
    public enum DownloadPhase
    {
        /// <summary>
        /// Declared out of numeric order. Only the numeric values cross COM, so each must keep its
        /// type-library number.
        /// </summary>
        dphDownloading = 2,
        dphInitializing = 1,
        dphVerifying = 3
    }

    [ComImport, Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), DefaultMember("Name"), TypeIdentifier]
    public interface ICategory
    {
        /// <summary>
        /// DispId 0 is the default member, which is why DefaultMember names Name.
        /// </summary>
        [DispId(0)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            get; }
        [DispId(0x60020001)]
        string CategoryID { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
        [DispId(0x60020003)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            get; }
        [DispId(0x60020007)]
        string Type { [return: MarshalAs(UnmanagedType.BStr)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)]
            get; }
    }

    [ComImport, Guid("3A56BFB8-576C-43F7-9335-FE4838FD7E37"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), DefaultMember("Item"), TypeIdentifier]
    public interface ICategoryCollection : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard new-enum member. The custom marshaler wraps the returned COM
        /// enumerator so foreach works. The marshaler's assembly is loaded by the exact full name
        /// in this string.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)] new IEnumerator GetEnumerator();
        /// <summary>
        /// The element count, fetched through IDispatch on each read.
        /// </summary>
        [DispId(0x60020001)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
    }

    /// <summary>
    /// IUnknown-based, so the agent calls Invoke through the first vtable slot after IUnknown's
    /// three methods. Adding or reordering methods would shift that slot.
    /// </summary>
    [ComImport, Guid("77254866-9F5B-4C8E-B9E2-C77A8530D64B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDownloadCompletedCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Invoke([In, MarshalAs(UnmanagedType.Interface)] IDownloadJob downloadJob, 
            [In, MarshalAs(UnmanagedType.Interface)] IDownloadCompletedCallbackArgs callbackArgs);
    }

    [ComImport, Guid("C574DE85-7358-43F6-AAE8-8697E62D8BA7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IDownloadJob
    {
        /// <summary>
        /// A VARIANT returned as object. Its contents depend on what was supplied when the job
        /// started.
        /// </summary>
        [DispId(0x60020001)]
        object AsyncState { [return: MarshalAs(UnmanagedType.Struct)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
        /// <summary>
        /// Arrives as a COM VARIANT_BOOL and surfaces as a CLR bool.
        /// </summary>
        [DispId(0x60020002)]
        bool IsCompleted { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020002)]
            get; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
        void CleanUp();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020006)]
        void RequestAbort();
    }

    [ComImport, Guid("D31A5BAC-F719-4178-9DBB-5E2CB47FD18A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IDownloadProgress
    {
        /// <summary>
        /// The byte counts here are COM DECIMAL values, surfaced as the CLR decimal type.
        /// </summary>
        [DispId(0x60020001)]
        decimal CurrentUpdateBytesDownloaded { [MethodImpl(MethodImplOptions.InternalCall),
            DispId(0x60020001)]
            get; }
        [DispId(0x60020002)]
        decimal CurrentUpdateBytesToDownload { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020002)]
            get; }
        [DispId(0x60020003)]
        int CurrentUpdateIndex { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020003)]
            get; }
        [DispId(0x60020004)]
        int PercentComplete { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020004)]
            get; }
        [DispId(0x60020005)]
        decimal TotalBytesDownloaded { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020005)]
            get; }
        [DispId(0x60020006)]
        decimal TotalBytesToDownload { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020006)]
            get; }
        /// <summary>
        /// Read as the DownloadPhase integer, so a value outside the three declared members still
        /// arrives as an unnamed enum value.
        /// </summary>
        [DispId(0x60020008)]
        DownloadPhase CurrentUpdateDownloadPhase { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020008)]
            get; }
        [DispId(0x60020009)]
        int CurrentUpdatePercentComplete { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020009)]
            get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
     Guid("8C3F1CDD-6173-4591-AEBD-A56A53CA77C1"), TypeIdentifier]
    public interface IDownloadProgressChangedCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Invoke([In, MarshalAs(UnmanagedType.Interface)] IDownloadJob downloadJob, 
            [In, MarshalAs(UnmanagedType.Interface)] IDownloadProgressChangedCallbackArgs callbackArgs);
    }

    /// <summary>
    /// The args object handed to the progress callback. Progress is read per event and gives a
    /// snapshot of the job at that moment.
    /// </summary>
    [ComImport, Guid("324FF2C6-4981-4B04-9412-57481745AB24"), TypeIdentifier]
    public interface IDownloadProgressChangedCallbackArgs
    {
        [DispId(0x60020001)]
        IDownloadProgress Progress { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
    }

    [ComImport, Guid("DAA4FDD0-4727-4DBE-A1E7-745DCA317144"), TypeIdentifier]
    public interface IDownloadResult
    {
        /// <summary>
        /// The raw COM status code of the operation, alongside the enum ResultCode.
        /// </summary>
        [DispId(0x60020001)]
        int HResult { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
        [DispId(0x60020002)]
        OperationResultCode ResultCode { [MethodImpl(MethodImplOptions.InternalCall),
            DispId(0x60020002)]
            get; }
    }

    [ComImport, Guid("D9A59339-E245-4DBD-9686-4D5763E39624"), TypeIdentifier]
    public interface IInstallationBehavior
    {
        [DispId(0x60020001)]
        bool CanRequestUserInput { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020001)]
            get; }
        [DispId(0x60020002)]
        InstallationImpact Impact { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020002)]
            get; }
        [DispId(0x60020003)]
        InstallationRebootBehavior RebootBehavior { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020003)]
            get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
     Guid("45F4F6F3-D602-4F98-9A8A-3EFA152AD2D3"), TypeIdentifier]
    public interface IInstallationCompletedCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Invoke([In, MarshalAs(UnmanagedType.Interface)] IInstallationJob installationJob, 
            [In, MarshalAs(UnmanagedType.Interface)] IInstallationCompletedCallbackArgs callbackArgs);
    }

    /// <summary>
    /// Uses the same DispIds as IDownloadJob for its four members, so code that handles both jobs
    /// sees matching numbers.
    /// </summary>
    [ComImport, Guid("5C209F0B-BAD5-432A-9556-4699BED2638A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IInstallationJob
    {
        [DispId(0x60020001)]
        object AsyncState { [return: MarshalAs(UnmanagedType.Struct)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
        [DispId(0x60020002)]
        bool IsCompleted { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020002)]
            get; }
        [DispId(0x60020004), MethodImpl(MethodImplOptions.InternalCall)]
        void CleanUp();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020006)]
        void RequestAbort();
    }

    [ComImport, Guid("345C8244-43A3-4E32-A368-65F073B76F36"), TypeIdentifier]
    public interface IInstallationProgress
    {
        [DispId(0x60020001)]
        int CurrentUpdateIndex { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020001)]
            get; }
        [DispId(0x60020002)]
        int CurrentUpdatePercentComplete { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020002)]
            get; }
        [DispId(0x60020003)]
        int PercentComplete { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            get; }
    }

    [ComImport, Guid("E01402D5-F8DA-43BA-A012-38894BD048F1"), 
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IInstallationProgressChangedCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Invoke([In, MarshalAs(UnmanagedType.Interface)] IInstallationJob installationJob, 
            [In, MarshalAs(UnmanagedType.Interface)] IInstallationProgressChangedCallbackArgs callbackArgs);
    }

    [ComImport, Guid("E4F14E1E-689D-4218-A0B9-BC189C484A01"), TypeIdentifier]
    public interface IInstallationProgressChangedCallbackArgs
    {
        [DispId(0x60020001)]
        IInstallationProgress Progress { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
    }

    [ComImport, Guid("A43C56D6-7451-48D4-AF96-B6CD2D0D9B7A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface IInstallationResult
    {
        [DispId(0x60020001)]
        int HResult { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
        /// <summary>
        /// This ResultCode sits at 0x60020003, while IDownloadResult's sits at 0x60020002. Each
        /// interface keeps its own numbering, so DispIds must not be copied between them.
        /// </summary>
        [DispId(0x60020003)]
        OperationResultCode ResultCode { [MethodImpl(MethodImplOptions.InternalCall), 
            DispId(0x60020003)]
            get; }
    }

    [ComImport, Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface ISearchResult
    {
        [DispId(0x60020001)]
        OperationResultCode ResultCode { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)]
            get; }
        /// <summary>
        /// Returned as an interface pointer wrapped in a runtime-callable wrapper over the COM
        /// collection.
        /// </summary>
        [DispId(0x60020003)]
        UpdateCollection Updates { [return: MarshalAs(UnmanagedType.Interface)] 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
            get; }
    }
}
