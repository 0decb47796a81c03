/*
 * Declares late-bound COM interfaces for the Windows Task Scheduler, in which a service is
 * connected, a folder is fetched by path, its registered tasks are enumerated, and each task's
 * name, path and state are read. Every member is dispatched through IDispatch by its DispId, so
 * those ids, not the declaration order, must match the COM server. Only the members listed here
 * are reachable.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    /// <summary>
    /// DefaultMember names the property carrying DispId 0, so late-bound callers reach TargetServer
    /// as the default value.
    /// </summary>
    [DefaultMember("TargetServer")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85")]
    [ComImport]
    public interface ITaskService
    {
        /// <summary>
        /// MethodCodeType.Runtime marks the members as supplied by the runtime's COM interop layer,
        /// not by managed code.
        /// </summary>
        [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskFolder GetFolder([In][MarshalAs(UnmanagedType.BStr)] string Path);

        /// <summary>
        /// Each argument is marshaled as a VARIANT and marked optional, so callers may leave out
        /// any of the four.
        /// </summary>
        [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
        [DispId(4)]
        void Connect([In][Optional][MarshalAs(UnmanagedType.Struct)] object serverName, [In][Optional][MarshalAs(UnmanagedType.Struct)] object user, [In][Optional][MarshalAs(UnmanagedType.Struct)] object domain, [In][Optional][MarshalAs(UnmanagedType.Struct)] object password);

        [DispId(0)]
        string TargetServer
        {
            [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    [DefaultMember("Path")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC")]
    [ComImport]
    public interface ITaskFolder
    {
        [DispId(0)]
        string Path
        {
            [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
        [DispId(8)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTaskCollection GetTasks([In] int flags);
    }

    [DefaultMember("Item")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("86627EB4-42A7-41E4-A4D9-AC33A72F2D52")]
    [ComImport]
    public interface IRegisteredTaskCollection : IEnumerable
    {
        [DispId(1610743808)]
        int Count
        {
            [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1610743808)]
            get;
        }

        /// <summary>
        /// DispId -4 is the standard enumerator id. The custom marshaler turns the returned
        /// IEnumVARIANT into an IEnumerator, so foreach works over the collection and yields the
        /// task objects.
        /// </summary>
        [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [DefaultMember("Path")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E")]
    [ComImport]
    public interface IRegisteredTask
    {
        [DispId(1)]
        string Name
        {
            [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(0)]
        string Path
        {
            [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(2)]
        _TASK_STATE State
        {
            [MethodImpl(MethodCodeType = MethodCodeType.Runtime)]
            [DispId(2)]
            get;
        }
    }
    /// <summary>
    /// Values mirror the numeric states returned by IRegisteredTask.State, so that value converts
    /// directly without a lookup; a number outside this list would appear as an unnamed enum value.
    /// </summary>
    public enum _TASK_STATE
    {
        TASK_STATE_UNKNOWN = 0,
        TASK_STATE_DISABLED = 1,
        TASK_STATE_QUEUED = 2,
        TASK_STATE_READY = 3,
        TASK_STATE_RUNNING = 4
    }
}
